/*
 * Turns the counters of one auto-tag run into a telemetry data dictionary. The deletion count and
 * a mode name are added only when the profile removes existing tags on configured hosts. A null
 * profile throws.
 */
using System;
using System.Collections.Generic;

using Galvoto.Revit.Commands;

namespace Galvoto.Revit.Telemetry;

public static class TaggingTelemetryPayloadBuilder
{
    public static IReadOnlyDictionary<string, object?> Build(
        AutoTagPipelineProfile profile,
        int tagsDeleted,
        int tagsPlaced,
        int tagsSkipped,
        int candidatesGenerated,
        int measurementSkipped,
        int placementFailed,
        int placementSkipped,
        int writeSkipped,
        long processingTimeMs)
    {
        if (profile is null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        // tagsDeleted is not in the base payload, so a run that keeps existing tags sends no
        // deletion key at all rather than 0.
        var payload = new Dictionary<string, object?>
        {
            ["tagsPlaced"] = tagsPlaced,
            ["tagsSkipped"] = tagsSkipped,
            ["candidatesGenerated"] = candidatesGenerated,
            ["measurementSkipped"] = measurementSkipped,
            ["placementFailed"] = placementFailed,
            ["placementSkipped"] = placementSkipped,
            ["writeSkipped"] = writeSkipped,
            ["processingTimeMs"] = processingTimeMs
        };

        if (profile.RemovesExistingTagsOnConfiguredHosts)
        {
            payload["mode"] = profile.TrailCommandName;
            payload["tagsDeleted"] = tagsDeleted;
        }

        return payload;
    }
}
