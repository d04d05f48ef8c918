/*
 * Builds the metadata attached to telemetry: Revit and OS versions, view type and scale, counts,
 * and SHA-256 hashes in place of the document title, view name and tag-mapping layout.
 * BuildErrorContext copies BuildMetadata's result and adds the pipeline stage and the hashed view
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Telemetry;

public static class RevitTelemetryContext
{
    public static IReadOnlyDictionary<string, object?> BuildMetadata(
        UIApplication application,
        Document? document,
        View? view,
        RuntimeGalvotoSettings? config,
        string? pluginVersion,
        int? elementCount = null)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["revitVersion"] = application.Application.VersionNumber,
            ["osVersion"] = RuntimeInformation.OSDescription,
            ["documentHash"] = Hash(document?.Title),
            ["viewType"] = view?.ViewType.ToString(),
            ["viewScale"] = view?.Scale,
            ["elementCount"] = elementCount,
            ["configHash"] = HashConfig(config),
            ["ruleCount"] = config?.TriggerRules.Count
        };
        TelemetryVersionMetadata.Add(metadata, pluginVersion);
        return metadata;
    }

    public static IReadOnlyDictionary<string, object?> BuildErrorContext(
        string pipelineStage,
        UIApplication application,
        Document? document,
        View? view,
        RuntimeGalvotoSettings? config,
        string? pluginVersion)
    {
        var metadata = BuildMetadata(application, document, view, config, pluginVersion);

        var context = new Dictionary<string, object?>();
        // Copied into a new dictionary because BuildMetadata hands back a read-only view.
        foreach (var kvp in metadata)
        {
            context[kvp.Key] = kvp.Value;
        }

        context["pipelineStage"] = pipelineStage;
        context["viewNameHash"] = Hash(view?.Name);
        return context;
    }

    private static string? HashConfig(RuntimeGalvotoSettings? config)
    {
        if (config?.SavedTagMapping is null)
        {
            return null;
        }

        // Only group identity and instance count are hashed, so groups A with 3 instances and B
        // with 1 hash "A:3|B:1"; group order changes the hash.
        return Hash(string.Join("|", config.SavedTagMapping.Groups.Select(group => $"{group.ElementGroup}:{group.Instances.Count}")));
    }

    private static string? Hash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        using var sha256 = SHA256.Create();
        // Input is trimmed first, so " X " and "X" hash the same; the output is 64 lowercase hex
        // characters.
        return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value.Trim()))).Replace("-", string.Empty).ToLowerInvariant();
    }
}
