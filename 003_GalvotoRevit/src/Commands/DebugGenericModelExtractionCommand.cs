/*
 * Lets the user pick generic models in a plan view and draws Revit's view of each one as colored
 * detail lines, so the extracted geometry can be checked by eye. Each picked element is pulled out
 * by the concrete RevitDataBuilder and then run through the same ICustomDataBuilder normalizer
 * inside a one-element pipeline payload. The raw outline and connectors are drawn next to the
 * normalized AABB and OBB. All drawing happens inside one transaction on the view's level plane. A
 * text summary per element is collected, logged and shown in a dialog at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Runtime;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Commands;

using DB = Autodesk.Revit.DB;
using UI = Autodesk.Revit.UI;

/// <summary>
/// Selection-only debug command that draws every picked generic model as Detail Lines
/// in the active plan view, adds a Text Note label per element and shows a summary report.
/// Erase with Undo (Ctrl+Z) after inspecting.
///
/// Per-element overlay (drawn at z = GenLevel.Elevation):
///   - Red     = production plan outline (convex hull when available)
///   - Magenta = working AABB produced by CustomDataBuilder
///              (hull-fitted when a hull exists).
///   - Blue    = working OBB from the same hull.
///   - Green   = each connector: short cross at the connector origin plus
///              a line along its plan direction.
///
/// The Text Note at the AABB corner (or the element origin) uses the smallest TextNoteType
/// and reports the hull point count and the AABB size.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugGenericModelExtractionCommand : UI.IExternalCommand
{
    /// <summary>
    /// These four colors are what the closing report describes: hull red, AABB magenta, OBB blue
    /// and connectors green.
    /// </summary>
    private static readonly DB.Color HullColor       = new(255,  34,  34);
    private static readonly DB.Color BoxColor        = new(204,   0, 255);
    private static readonly DB.Color ObbColor        = new(0,   136, 255);
    private static readonly DB.Color ConnectorColor  = new(0,   204, 102);

    /// <summary>
    /// Raw and normalized coordinates are in millimetres, while Revit XYZ uses feet, so every X/Y
    /// goes through this factor; for example, 3048 mm becomes 10 ft.
    /// </summary>
    private const double MmPerFoot = 304.8;
    /// <summary>
    /// Full width of the connector cross in millimetres, so each arm reaches 40 mm from the origin.
    /// </summary>
    private const double ConnectorCrossMm           = 80.0;
    /// <summary>
    /// Length of the connector direction line in millimetres, added to the origin before the
    /// conversion to feet.
    /// </summary>
    private const double ConnectorArrowMm           = 200.0;

    /// <summary>
    /// Execute.
    /// </summary>
    /// <param name="commandData">Command data.</param>
    /// <param name="message">Message.</param>
    /// <param name="elements">Elements.</param>
    public UI.Result Execute(UI.ExternalCommandData commandData, ref string message, DB.ElementSet elements)
    {
        // Cancellation anywhere below, including an Esc during picking, ends as Cancelled. Any
        // other exception is logged and returned as Failed along with the message.
        try
        {
            var services = GalvotoApplication.EnsureServices();
            var contextScopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
            var contextAccessor = services.GetRequiredService<IRevitContextAccessor>();
            // The scope has to be opened before GetRequiredContext on the next line, and it stays
            // open until Execute returns.
            using var _contextScope = contextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
            var revitContext = contextAccessor.GetRequiredContext();
            var doc = revitContext.Document
                      ?? throw new InvalidOperationException("DebugGenericModelExtractionCommand: no active document.");
            var activeView = revitContext.UiDocument?.ActiveView
                             ?? throw new InvalidOperationException("DebugGenericModelExtractionCommand: no active view.");

            // Only plan views are accepted, because the drawing plane comes from ViewPlan.GenLevel
            // and the detail lines are placed in this view.
            if (activeView is not DB.ViewPlan)
            {
                UI.TaskDialog.Show(
                    "Galvoto Debug GM Extract",
                    "This command only works in Floor Plan or Ceiling Plan views.");
                return UI.Result.Cancelled;
            }

            // The debug extraction method exists only on the concrete RevitDataBuilder, so any
            // other registered implementation stops the command here.
            if (services.GetRequiredService<IRevitDataBuilder>() is not RevitDataBuilder revitDataBuilder)
            {
                UI.TaskDialog.Show( "Galvoto Debug GM Extract", "RevitDataBuilder is not the active data builder.");
                return UI.Result.Failed;
            }

            ICollection<DB.ElementId> selectedIdIds;
            try
            {
                // PickObjects throws OperationCanceledException when the user aborts, and the
                // catch below turns that into Cancelled with nothing drawn.
                selectedIdIds = (revitContext.UiDocument ?? throw new InvalidOperationException("No active UI document."))
                    .Selection
                    .PickObjects(ObjectType.Element, new GenericModelSelectionFilter(), "Select generic models, then click Finish.")
                    .Select(r => r.ElementId)
                    .ToList();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return UI.Result.Cancelled;
            }

            if (selectedIdIds.Count == 0)
            {
                UI.TaskDialog.Show("Galvoto Debug GM Extract", "No generic models selected.");
                return UI.Result.Cancelled;
            }

            // GenLevel.Elevation is already in feet. If a plan has no level, the plane falls back
            // to 0.0.
            var zPlaneAt = (activeView as DB.ViewPlan)?.GenLevel?.Elevation ?? 0.0;
            // This can be InvalidElementId when the document has no text note types, and in that
            // case DrawLabel skips every label.
            var textNoteTypeIdPlaneAt = GetSmallestTextNoteTypeId(doc);
            var configService = services.GetRequiredService<Galvoto.Compute.Configuration.IConfigService>();
            // The settings are reloaded before Current is read, so the normalizer runs with
            // whatever configuration is on disk now.
            configService.Reload();
            var customDataBuilder = services.GetRequiredService<ICustomDataBuilder>();
            RuntimeGalvotoSettings config = configService.Current;

            var summaries = new List<string>();
            var drawnFaceCount = 0;

            // One transaction holds all lines and notes, so a single Undo removes the whole
            // overlay. An exception before Commit skips the commit and falls to the outer catch.
            using (var tx = new DB.Transaction(doc, "Galvoto - Debug Generic Model Extract"))
            {
                tx.Start();
                foreach (DB.ElementId id in selectedIdIds)
                {
                    // An element that is not a FamilyInstance, or that the group resolver does not
                    // class as GenericModel, is skipped with no summary. The report can therefore
                    // list fewer elements than were picked.
                    if (doc.GetElement(id) is not DB.FamilyInstance element) continue;
                    if (RevitDataBuilder.ElementGroupResolver.GetGroup(element) != ElementGroup.GenericModel) continue;

                    RawGenericModel raw = revitDataBuilder.ExtractGenericModelForDebug(element, doc, activeView);
                    // Facts is null when the normalizer yields no generic model, and then only the
                    // raw hull, the connectors and the label are drawn.
                    GeometryFacts? facts = NormalizeGenericModel(customDataBuilder, config, activeView, raw);

                    // The running total counts only segments that were actually created, not the
                    // ones skipped or failed in TryCreateDetailLine.
                    drawnFaceCount += DrawHost(doc, activeView, raw, facts, zPlaneAt, textNoteTypeIdPlaneAt);
                    summaries.Add(FormatSummary(raw, facts));
                }

                tx.Commit();
            }

            var report = BuildReport(summaries, drawnFaceCount);
            // Newlines become " | " so the multi-line report goes into the log as one line.
            Logger.Info(report.Replace("\n", " | "));
            UI.TaskDialog.Show("Galvoto Debug GM Extract", report);

            return UI.Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return UI.Result.Cancelled;
        }
        catch (Exception ex)
        {
            Logger.Error($"Debug Generic Model Extract: {ex.Message}");
            message = $"Debug Generic Model Extract failed: {ex.Message}";
            UI.TaskDialog.Show("Galvoto", message);
            return UI.Result.Failed;
        }
    }

    // ---------- per-host drawing ----------


    private static int DrawHost(DB.Document doc,
        DB.View activeView,
        RawGenericModel raw,
        GeometryFacts? facts,
        double zFeet,
        DB.ElementId textNoteTypeIdFeet)
    {
        // The order is hull, AABB, OBB, connectors, then the label. The label is not counted in
        // the returned segment total.
        var drawn = 0;

        drawn += DrawHull(doc, activeView, raw.PlanOutline, zFeet);

        if (facts?.AABB is { } box)
            drawn += DrawRect(doc, activeView, box, zFeet);

        if (facts?.OBB is { } obb)
            drawn += DrawObb(doc, activeView, obb, zFeet);

        drawn += DrawConnectors(doc, activeView, raw.Connectors, zFeet);

        // The label falls back to the element origin when there is no AABB, and its text uses the
        // same hull and box formatting as the summary.
        DrawLabel(doc, activeView, facts?.AABB, raw.Origin, zFeet, textNoteTypeIdFeet,
            $"GM {raw.ElementId} {raw.InstanceName}\n" +
            $"hull={FormatHullCount(raw.PlanOutline)} aabb={FormatRect(facts?.AABB)}");

        return drawn;
    }

    /// <summary>
    /// Production hull overlay: draws the plan outline as a closed loop.
    /// </summary>

    private static int DrawHull(DB.Document doc,
        DB.View activeView,
        IReadOnlyList<RawPoint> outline,
        double zFeet)
    {
        // An outline with fewer than two points draws nothing.
        var n = outline?.Count ?? 0;
        if (n < 2) return 0;

        var drawn = 0;
        for (var k = 0; k < n; k++)
        {
            var a = ToRevitXYZ(outline[k].X, outline[k].Y, zFeet);
            // The modulo closes the loop: with four points, k = 3 joins point 3 back to point 0.
            var b = ToRevitXYZ(outline[(k + 1) % n].X, outline[(k + 1) % n].Y, zFeet);
            if (TryCreateDetailLine(doc, activeView, a, b, HullColor, lineWeight: 6)) drawn++;
        }
        return drawn;
    }


    /// <summary>
    /// The corners go min-min, max-min, max-max, min-max, so the four edges form a closed
    /// rectangle. A zero-width side is dropped by the length check, so fewer than four segments can
    /// come back.
    /// </summary>
    private static int DrawRect(DB.Document doc, DB.View activeView, Rect2D box, double zFeet)
    {
        DB.XYZ pMinMin = ToRevitXYZ(box.MinX, box.MinY, zFeet);
        DB.XYZ pMaxMin = ToRevitXYZ(box.MaxX, box.MinY, zFeet);
        DB.XYZ pMaxMax = ToRevitXYZ(box.MaxX, box.MaxY, zFeet);
        DB.XYZ pMinMax = ToRevitXYZ(box.MinX, box.MaxY, zFeet);

        var drawn = 0;
        if (TryCreateDetailLine(doc, activeView, pMinMin, pMaxMin, BoxColor)) drawn++;
        if (TryCreateDetailLine(doc, activeView, pMaxMin, pMaxMax, BoxColor)) drawn++;
        if (TryCreateDetailLine(doc, activeView, pMaxMax, pMinMax, BoxColor)) drawn++;
        if (TryCreateDetailLine(doc, activeView, pMinMax, pMinMin, BoxColor)) drawn++;

        return drawn;
    }


    private static int DrawObb(DB.Document doc, DB.View activeView, OBB obb, double zFeet)
    {
        // The first four corners are joined in order, and the modulo links corner 3 back to corner
        // 0.
        var corners = obb.GetCorners();
        var drawn = 0;

        for (var k = 0; k < 4; k++)
        {
            var a = ToRevitXYZ(corners[k].X, corners[k].Y, zFeet);
            var b = ToRevitXYZ(corners[(k + 1) % 4].X, corners[(k + 1) % 4].Y, zFeet);
            if (TryCreateDetailLine(doc, activeView, a, b, ObbColor)) drawn++;
        }

        return drawn;
    }

    /// <summary>
    /// Cross at connector origin + short segment along plan-domain Direction (independent of rotated AABB lines).
    /// </summary>
    private static int DrawConnectors(DB.Document doc,
        DB.View activeView,
        IReadOnlyList<RawConnector> connectors,
        double zFeet)
    {
        var drawn = 0;
        foreach (var c in connectors)
        {
            // The cross is drawn for every connector, even when there is no direction or the
            // direction is vertical.
            var o = ToRevitXYZ(c.Origin.X, c.Origin.Y, zFeet);
            drawn += DrawConnectorCross(doc, activeView, o);

            var p = c.Direction;
            if (p is null) continue;
            var len2 = p.X * p.X + p.Y * p.Y;
            // The test uses the squared plan length in direction units. Dividing by len makes the
            // direction a unit vector: direction (3, 4) has len 5, so the end point is the origin
            // plus (120, 160) mm.
            if (len2 < 1e-6) continue; // pure Z connector, no plan direction to draw

            var len = Math.Sqrt(len2);
            var arrowEnd = ToRevitXYZ(
                c.Origin.X + p.X / len * ConnectorArrowMm,
                c.Origin.Y + p.Y / len * ConnectorArrowMm,
                zFeet);
            if (TryCreateDetailLine(doc, activeView, o, arrowEnd, ConnectorColor)) drawn++;
        }
        return drawn;
    }


    private static int DrawConnectorCross(DB.Document doc, DB.View activeView, DB.XYZ origin)
    {
        // ConnectorCrossMm in mm, halfCross is in feet.
        var halfCross = ConnectorCrossMm / 2.0 / MmPerFoot;
        var minusX = new DB.XYZ(origin.X - halfCross, origin.Y, origin.Z);
        var plusX  = new DB.XYZ(origin.X + halfCross, origin.Y, origin.Z);
        var minusY = new DB.XYZ(origin.X, origin.Y - halfCross, origin.Z);
        var plusY  = new DB.XYZ(origin.X, origin.Y + halfCross, origin.Z);

        var drawn = 0;
        if (TryCreateDetailLine(doc, activeView, minusX, plusX, ConnectorColor)) drawn++;
        if (TryCreateDetailLine(doc, activeView, minusY, plusY, ConnectorColor)) drawn++;
        return drawn;
    }

    private static void DrawLabel(DB.Document doc,
        DB.View activeView,
        Rect2D? box,
        RawPoint? origin,
        double zFeet,
        DB.ElementId textNoteTypeIdFeet,
        string text)
    {
        // With no usable text note type, no label is attempted.
        if (textNoteTypeIdFeet == DB.ElementId.InvalidElementId) return;


        // The anchor is the AABB's max-X/max-Y corner when an AABB exists, and otherwise the raw
        // element origin, both in millimetres.
        var anchorX = box?.MaxX ?? origin.X;
        var anchorY = box?.MaxY ?? origin.Y;
        var anchor = ToRevitXYZ(anchorX, anchorY, zFeet);
        try
        {
            DB.TextNote.Create(doc, activeView.Id, anchor, text, textNoteTypeIdFeet);
        }
        catch
        {
            // Swallow label failures; the detail lines are the source of truth for inspection.
        }
    }

    // ---------- summarization ----------

    private static string FormatSummary(RawGenericModel raw, GeometryFacts? facts)
    {
        // Counts and shape names are gathered for the summary. A null shape shows as "?", and
        // duplicates are merged and sorted ordinally so the list reads the same on every run.
        var connected = raw.Connectors.Count(c => c.IsConnected);
        var shapes = raw.Connectors
            .Select(c => c.ConnectorShape ?? "?")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(s => s, StringComparer.Ordinal);
        // Uses the same plan-length threshold as DrawConnectors, so the connectors counted as
        // vertical here are the ones drawn with a cross and no direction line.
        var vertical = raw.Connectors.Count(IsVerticalConnector);

        return
            $"GenericModel {raw.ElementId} instance={raw.InstanceName} family={raw.FamilyName} type={raw.TypeName}\n" +
            $"  hull={FormatHullCount(raw.PlanOutline)} rawBox={FormatRawBox(raw.BoundingBox)}\n" +
            $"  aabb={FormatRect(facts?.AABB)} obb={FormatObb(facts?.OBB)}\n" +
            $"  connectors={raw.Connectors.Count} connected={connected} vertical={vertical} " +
            $"shapes=[{string.Join(",", shapes)}]";
    }

    private static bool IsVerticalConnector(RawConnector c)
    {
        var d = c.Direction;
        // A connector with no direction is not counted as vertical.
        if (d is null) return false;
        return d.X * d.X + d.Y * d.Y < 1e-6;
    }

    private static string FormatHullCount(IReadOnlyList<RawPoint> outline)
    {
        // The hull count needs at least three points, while DrawHull already draws with two.
        return outline == null || outline.Count < 3 ? "<none>" : $"{outline.Count} pts";
    }

    private static string FormatRawBox(RawBoundingBox box)
    {
        if (box is null) return "<none>";
        // The first value is the X span and the second the Y span, both printed as whole
        // millimetres. Abs keeps the size positive whichever of Min and Max is larger.
        var xMin = Math.Abs(box.Max.X - box.Min.X);
        var xMax = Math.Abs(box.Max.Y - box.Min.Y);
        return $"{xMin:F0}x{xMax:F0}mm";
    }

    // --- profile / overlay helpers (Rect2D / OBB) ---

    private static string FormatRect(Rect2D? box)
    {
        return box is null ? "<none>" : $"{box.Value.Width:F0}x{box.Value.Height:F0}mm";
    }

    private static string FormatObb(OBB? obb)
    {
        // The extents are doubled to print full side lengths, so ExtentX 250 shows as 500.
        return obb is null ? "<none>" : $"{obb.Value.ExtentX * 2.0:F0}x{obb.Value.ExtentY * 2.0:F0}mm";
    }

    // ---------- shared with the export pipeline ----------

    private static GeometryFacts? NormalizeGenericModel(
        ICustomDataBuilder customBuilder,
        RuntimeGalvotoSettings config,
        DB.View activeView,
        RawGenericModel raw)
    {
        // The normalizer output is reduced to the first generic model's Geometry, giving null when
        // it produced none.
        var normalized = customBuilder.Build(EmptyRaw(activeView, raw), config);
        return normalized.GenericModels.FirstOrDefault()?.Geometry;
    }

    /// <summary>
    /// Synthesizes a wrapper around one raw element so the debug command can route
    /// it through the same normalizer without re-creating the
    /// full export collection pipeline. Only <c>GenericModels</c> is filled;
    /// the other buckets stay empty.
    /// </summary>

    private static RawPipelineData EmptyRaw(DB.View activeView, RawGenericModel raw)
    {
        // ViewContext always passes "FloorPlan" and this view's id and scale, even for a ceiling
        // plan. The generic-model bucket holds the single raw element, and every other collection
        // is empty.
        return new RawPipelineData
        {
            ViewContext = new RawViewContext(activeView.Id.GetIdValue(), "FloorPlan", activeView.Scale, false, null!, null),
            DuctSegments        = Array.Empty<RawDuctSegment>(),
            AirTerminals        = Array.Empty<RawAirTerminal>(),
            MechanicalEquipment = Array.Empty<RawMechanicalEquipment>(),
            GenericModels       = new[] { raw },
            DuctFittings        = Array.Empty<RawDuctFitting>(),
            DuctAccessories     = Array.Empty<RawDuctAccessory>(),
            PipeSegments        = Array.Empty<RawPipeSegment>(),
            PipeFittings        = Array.Empty<RawPipeFitting>(),
            PipeAccessories     = Array.Empty<RawPipeAccessory>(),
            FlexDucts           = Array.Empty<RawFlexDuct>()
        };
    }

    private static string BuildReport(IReadOnlyList<string> summaries, int drawnSegments)
    {
        var sb = new System.Text.StringBuilder();
        // The header gives the segment total, then one summary block per element, then the color
        // legend and what a good result looks like.
        sb.AppendLine($"Drew {drawnSegments} segment(s) for {summaries.Count} element(s).");
        sb.AppendLine();

        foreach (var s in summaries)
        {
            sb.AppendLine(s);
            sb.AppendLine();
        }

        sb.AppendLine("Red = production plan outline (convex hull)");
        sb.AppendLine("Magenta = working AABB from CustomDataBuilder (hull-fitted when hull exists)");
        sb.AppendLine("Blue = working OBB from the same hull");
        sb.AppendLine("Green = connectors (cross = origin, line = plan direction)");
        sb.AppendLine();
        sb.AppendLine("Pass: aabb hugs the rectangle (same size as hull), not the fat family box.");
        sb.AppendLine("Fail: aabb equals rawBox when hull exists, or aabb is wildly larger than the penetration.");
        sb.AppendLine();
        sb.AppendLine("Undo (Ctrl+Z) to remove debug geometry.");

        return sb.ToString();
    }

    // ---------- Revit helpers ----------

    private static bool TryCreateDetailLine(
        DB.Document doc,
        DB.View activeView,
        DB.XYZ a,
        DB.XYZ b,
        DB.Color color,
        int? lineWeight = null)
    {
        // Endpoints closer than 0.001 ft, about 0.3 mm, are skipped. If line creation or the
        // override fails, false comes back and nothing is counted.
        if (a.DistanceTo(b) < 1e-3) return false;
        try
        {
            var line = DB.Line.CreateBound(a, b);
            var detailCurve = doc.Create.NewDetailCurve(activeView, line);

            // The color and optional weight are set as overrides on this view only, so the same
            // curve keeps its default look in any other view.
            var ogs = new DB.OverrideGraphicSettings();
            ogs.SetProjectionLineColor(color);
            if (lineWeight.HasValue) ogs.SetProjectionLineWeight(lineWeight.Value);
            activeView.SetElementOverrides(detailCurve.Id, ogs);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only X and Y are converted from millimetres. Z is passed in feet unchanged.
    /// </summary>
    private static DB.XYZ ToRevitXYZ(double xMm, double yMm, double zFeet) =>
        new(xMm / MmPerFoot, yMm / MmPerFoot, zFeet);

    private static DB.ElementId GetSmallestTextNoteTypeId(DB.Document doc)
    {
        // Types are sorted by TEXT_SIZE, and a type without that parameter sorts last through
        // MaxValue. With no types at all, FirstOrDefault gives null and the ?? turns it into
        // InvalidElementId.
        return new DB.FilteredElementCollector(doc)
                   .OfClass(typeof(DB.TextNoteType))
                   .Cast<DB.TextNoteType>()
                   .OrderBy(t => t.get_Parameter(DB.BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? double.MaxValue)
                   .Select(t => t.Id)
                   .FirstOrDefault()
               ?? DB.ElementId.InvalidElementId;
    }

    // ---------- inner types ----------

    /// <summary>
    /// Accepts generic model elements only; references are rejected.
    /// </summary>
    private sealed class GenericModelSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(DB.Element element)
        {
            // An element without a category gives a null id, which never equals the Generic Model
            // category, so the pick is refused.
            var catId = element.Category?.Id?.GetIdValue();
            return catId == (long)DB.BuiltInCategory.OST_GenericModel;
        }

        /// <summary>
        /// Refusing every reference means only whole elements can be picked, never faces or edges.
        /// </summary>
        public bool AllowReference(DB.Reference reference, DB.XYZ position) => false;
    }
}
