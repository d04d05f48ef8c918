/*
 * Writes emission-plan trace lines through PlacementTraceLogger, each a tag followed by one JSON
 * object serialized with System.Text.Json. Emission walks every member of every ordered run in the
 * input and joins each duct to its planned emissions from the result. It then writes the result's
 * diagnostics. Nothing is written unless placement tracing is enabled.
 */
using System.Text.Json;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Logging;

/// <summary>
/// Emission-plan facts. One <c>DUCT_EMISSION</c> line per duct of each ordered run, listing
/// the planned emissions per content type, followed by one <c>DUCT_EMISSION_DIAGNOSTIC</c>
/// line per planner diagnostic.
///
/// Content types, kinds and reasons serialize through the enums' own <c>ToString</c> rather
/// than bare integers.
/// </summary>
public static class DuctEmissionTrace
{
    public static void Emission(
        DuctTagEmissionInput input,
        DuctTagEmissionResult result)
    {
        if (!PlacementTraceLogger.Enabled)
        {
            return;
        }

        // A lookup yields an empty sequence for a duct with no planned emissions, so that duct's
        // emissions array is written as [] instead of failing.
        var emissionsByDuct = result.PlannedEmissions.ToLookup(emission => emission.ElementId);

        foreach (var run in input.OrderedRuns)
        foreach (var member in run.Members)
        {
            var duct = input.DuctsByElementId[member.ElementId];
            var drawn = DuctTagEmissionPolicy.IsDrawn(input, duct.ElementId);

            // Anonymous-type property names become the JSON keys as written, so shorthand members
            // such as InsulationTypeName keep their C# casing while renamed ones are camelCase.
            // The enabled list is sorted, so it reads the same from run to run.
            PlacementTraceLogger.Write("DUCT_EMISSION " + JsonSerializer.Serialize(new
            {
                elementId = duct.ElementId,
                runId = run.ComponentId,
                position = member.PositionInRun,
                runCount = run.Members.Count,
                drawn,
                // Only drawn ducts report an empty area.
                emptyArea = drawn
                    ? DuctTagEmissionPolicy.EmptyArea(input, duct.ElementId)
                    : (double?)null,
                lengthMm = duct.Length,
                widthMm = duct.Width,
                heightMm = duct.Height,
                diameterMm = duct.Diameter,
                insulationMm = duct.InsulationThickness,
                duct.InsulationTypeName,
                liningMm = duct.LiningThickness,
                duct.SystemAbbreviation,
                enabled = DuctTagEmissionPolicy.EnabledContentFor(input, duct.ElementId)
                    .Select(content => content.ToString())
                    .OrderBy(content => content)
                    .ToArray(),
                emissions = emissionsByDuct[duct.ElementId]
                    .Select(emission => new
                    {
                        content = emission.ContentType.ToString(),
                        kind = emission.Kind.ToString(),
                        reasons = emission.Reasons.Select(reason => reason.ToString()).ToArray(),
                    })
                    .ToArray(),
            }));
        }

        foreach (var diagnostic in result.Diagnostics)
        {
            // ContentType is optional on a diagnostic; when it is absent, the content key is
            // written as null.
            PlacementTraceLogger.Write("DUCT_EMISSION_DIAGNOSTIC " + JsonSerializer.Serialize(new
            {
                diagnostic.Code,
                diagnostic.Message,
                diagnostic.ElementId,
                diagnostic.RunId,
                content = diagnostic.ContentType?.ToString(),
            }));
        }
    }
}
