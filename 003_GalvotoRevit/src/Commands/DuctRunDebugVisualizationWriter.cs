/*
 * Applies a duct run debug model to a Revit view as per-element graphic overrides. Write collects
 * the distinct color run ids, sorts them, gives each one a palette color, finds a solid fill
 * pattern, and then sets line colors and, when a solid pattern exists, surface and cut fill colors
 * for every element visual inside a single transaction. Elements with no color run id are painted
 * gray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Commands;

internal sealed class DuctRunDebugVisualizationWriter : IDuctRunDebugVisualizationWriter
{
    /// <summary>
    /// Used for elements with no color run id, such as splitters, taps, barriers and elements in no
    /// run.
    /// </summary>
    private static readonly Color FallbackColor = new(128, 128, 128);
    public void Write(Document document, View view, DuctRunDebugVisualizationModel model)
    {
        Guard.ThrowIfNull(document, nameof(document));
        Guard.ThrowIfNull(view, nameof(view));
        Guard.ThrowIfNull(model, nameof(model));

        // Distinct plus an ordinal sort means colors depend only on the set of run ids, so the
        // same runs get the same colors on every call. The whitespace filter also removes nulls
        // before the cast.
        var runColorById = BuildRunColorMap(model.ElementVisuals
            .Select(visual => visual.ColorRunId)
            .Where(runId => !string.IsNullOrWhiteSpace(runId))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(runId => runId, StringComparer.Ordinal)
            .Cast<string>()
            .ToArray());
        // Looked up before the transaction starts, since it only reads the document.
        var solidFillPatternId = FindSolidFillPatternId(document);

        // If any override throws, Commit is never reached and the transaction is disposed
        // uncommitted.
        using var transaction = new Transaction(document, BuildTransactionName(model.Scope));
        transaction.Start();

        foreach (var visual in model.ElementVisuals)
        {
            var elementId = RevitApiCompatibilityExtensions.CreateElementId(visual.ElementId);
            var color = visual.ColorRunId is not null && runColorById.TryGetValue(visual.ColorRunId, out var runColor)
                ? runColor
                : FallbackColor;
            view.SetElementOverrides(elementId, CreateOverrideSettings(color, solidFillPatternId));
        }

        transaction.Commit();
    }

    private static string BuildTransactionName(DuctRunDebugScope scope)
    {
        return scope switch
        {
            DuctRunDebugScope.Standard => "Galvoto - Debug Visualize Standard Duct Runs",
            DuctRunDebugScope.Fabrication => "Galvoto - Debug Visualize Fabrication Duct Runs",
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unsupported debug scope.")
        };
    }

    /// <summary>
    /// Colors follow the sorted index and the palette wraps modulo its 24 entries, so the 25th run
    /// id (index 24) reuses the first color.
    /// </summary>
    private static Dictionary<string, Color> BuildRunColorMap(IReadOnlyList<string> runIds)
    {
        var palette = new[]
        {
            new Color(230, 57, 70),
            new Color(249, 68, 68),
            new Color(243, 114, 44),
            new Color(248, 150, 30),
            new Color(249, 199, 79),
            new Color(144, 190, 109),
            new Color(67, 170, 139),
            new Color(77, 144, 142),
            new Color(87, 126, 181),
            new Color(39, 125, 161),
            new Color(58, 134, 255),
            new Color(131, 56, 236),
            new Color(123, 44, 191),
            new Color(181, 23, 158),
            new Color(247, 37, 133),
            new Color(0, 214, 160),
            new Color(0, 152, 140),
            new Color(17, 138, 178),
            new Color(152, 193, 217),
            new Color(239, 71, 111),
            new Color(255, 209, 102),
            new Color(165, 93, 53),
            new Color(106, 76, 147),
            new Color(188, 71, 73)
        };

        var colorByRunId = new Dictionary<string, Color>(StringComparer.Ordinal);
        for (var i = 0; i < runIds.Count; i++)
        {
            colorByRunId[runIds[i]] = palette[i % palette.Length];
        }

        return colorByRunId;
    }

    private static OverrideGraphicSettings CreateOverrideSettings(Color color, ElementId solidFillPatternId)
    {
        var settings = new OverrideGraphicSettings();
        settings.SetProjectionLineColor(color);
        settings.SetCutLineColor(color);
        // When the document has no solid fill pattern, only the projection and cut line colors are
        // overridden.
        if (solidFillPatternId != ElementId.InvalidElementId)
        {
            settings.SetSurfaceForegroundPatternId(solidFillPatternId);
            settings.SetSurfaceForegroundPatternColor(color);
            settings.SetCutForegroundPatternId(solidFillPatternId);
            settings.SetCutForegroundPatternColor(color);
        }

        return settings;
    }

    /// <summary>
    /// Returns the first solid fill pattern the collector yields, or InvalidElementId when there is
    /// none.
    /// </summary>
    private static ElementId FindSolidFillPatternId(Document document)
    {
        var pattern = new FilteredElementCollector(document)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(pattern => pattern.GetFillPattern().IsSolidFill);
        return pattern?.Id ?? ElementId.InvalidElementId;
    }
}
