using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Revit.Dimensioning;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Debug/iteration harness that runs DimensionToGridsCommand with its modal UI replaced by
/// fixed DimensionReferenceChoices, so the batch can be triggered from the ribbon without any
/// prompt.
///
/// If the user has linked RevitLinkInstances selected at invocation, any dimensions in the
/// active view that reference those links are cleared first and no grid source is preset.
/// Otherwise grids come from the host.
///
/// SetEnvironmentVariable("GALVOTO_DIMENSION_RUN_REPORT","1") is the one deliberate bridge: it
/// makes the runner emit a small report in place of the interactive TaskDialog, without
/// modifying DimensionToGridsCommand.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugDimensionUnattendedCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var uiDoc = data.Application.ActiveUIDocument;
        var doc = uiDoc.Document;

        // Any RevitLinkInstance id currently selected.
        var links = uiDoc.Selection.GetElementIds()
            .Where(id => doc.GetElement(id) is RevitLinkInstance)
            .ToHashSet();

        // Iteration convenience: wipe any dimensions in the active view that reference the
        // selected links so the overwrite/skip logic starts from a clean slate.
        var preExisting = new FilteredElementCollector(doc, doc.ActiveView.Id)
            .OfClass(typeof(Dimension))
            .Cast<Dimension>()
            .Where(d => d.References.Cast<Reference>().Any(r => links.Contains(r.ElementId)))
            .Select(d => d.Id)
            .ToList();

        // With no links selected nothing can match, so no transaction is opened.
        if (preExisting.Count > 0)
        {
            // Committed on its own before the inner command runs, so the deletion persists even if
            // that command fails or cancels.
            using var wipe = new Transaction(doc, "Debug: clear linked dimensions");
            wipe.Start();
            doc.Delete(preExisting);
            wipe.Commit();
        }

        // Process-level variable, set before the runner reads it and never cleared here, so later
        // runs in this Revit session also see it.
        Environment.SetEnvironmentVariable("GALVOTO_DIMENSION_RUN_REPORT", "1");
        // Host is preset only when no links are selected; otherwise the source stays null.
        var inner = new DimensionToGridsCommand(new DimensionReferenceChoices(
            links.Count == 0 ? new DimensionGridSource.Host() : null,
            WallMeasureTo.NearestFace,
            ColumnMeasureTo.NearestFace));
        return inner.Execute(data, ref message, elements);
    }
}
