/*
 * Verifies that a fitting's background collision footprint matches its tagging footprint for
 * elbows the user picks in a plan view. Execute reloads configuration, runs the tagging data and
 * model builders on the selection, and builds placement geometry for each selected duct fitting.
 * For each fitting it also runs collision extraction on its own and builds a background footprint
 * from that. Both footprints are drawn as detail curves inside one transaction, and text notes
 * mark each result. Each case is compared, by polygons or by OBB extents, to give a verdict. A
 * text report goes to the clipboard and into the final dialog, and selected elements that are
 * collision-only or not modelled are listed at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Selection-based verification probe. The user selects real pipeline
/// elbows/offsets (any type, one or many), Finish, and the command:
///
/// 1. Builds tagging placement geometry (unchanged pipeline) and the selected type's
///    BACKGROUND footprint (collision extraction) and draws, in the
///    active floor/ceiling plan view (which must contain the selected elements):
///    * the tagged shapes — OBB / polygon — as plain detail curves;
///    * the background placement footprint — OBB / polygon — crossed with an X.
///    A background mark outside the tagged shape = fitting air over-blocked; a tagged shape with
///    no background mark over it = fitting air left metal open.
/// 2. Writes the exact selected-type bend numbers to the clipboard.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class DebugElbowBackgroundProbeCommand : IExternalCommand
{
    /// <summary>
    /// Revit's internal length unit is the foot, and placement geometry is in millimetres, so 304.8
    /// converts between them in both directions (for example 609.6 mm becomes 2 ft).
    /// </summary>
    private const double MmPerFoot = 304.8;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            var services = GalvotoApplication.EnsureServices();
            var configService = services.GetRequiredService<IConfigService>();
            // The configuration is reloaded first so that snapshot, MappingIndex and the builders
            // all see the current settings on disk.
            configService.Reload();
            var revitContextScopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
            var revitContextAccessor = services.GetRequiredService<IRevitContextAccessor>();
            // The scope must stay open for the whole command, because the builders read the Revit
            // context through the accessor while it is active.
            using var revitContextScope = revitContextScopeFactory.BeginScope(new RevitCommandContext(commandData.Application));
            var context = revitContextAccessor.GetRequiredContext();
            var doc = context.Document ?? throw new InvalidOperationException("ElbowBackgroundProbe: no active document.");
            var view = context.UiDocument?.ActiveView ?? throw new InvalidOperationException("ElbowBackgroundProbe: no active view.");

            // Detail curves and text notes are placed in this view, so only floor and ceiling
            // plans are accepted.
            if (view is not ViewPlan viewPlan)
            {
                TaskDialog.Show("Elbow Background Probe", "This command only works in Floor Plan or Ceiling Plan views.");
                return Result.Cancelled;
            }

            var uiDoc = context.UiDocument ?? throw new InvalidOperationException("No active UI document.");
            ICollection<ElementId> selectedIds;
            try
            {
                // PickObjects throws when the user presses Escape; that case is caught below and
                // returned as Cancelled rather than Failed.
                selectedIds = [.. uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    "Select radius or mitered elbows, then click Finish.")
                    .Select(r => r.ElementId)];
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (selectedIds.Count == 0)
            {
                TaskDialog.Show("Elbow Background Probe", "No elements selected.");
                return Result.Cancelled;
            }

            var snapshot = configService.Current;
            // Only the selected ids are passed to the builder, so the tagging data and the
            // CollisionElements used further down cover just the picked elements.
            var rawResult = services.GetRequiredService<IRevitDataBuilder>().Build(snapshot, selectedIds, null);

            var pipelineModel = services.GetRequiredService<ICustomDataBuilder>()
                .Build(rawResult.TaggingData, snapshot);

            // Keyed by the pipeline's element id so that each fitting can find its tagging
            // geometry; ToDictionary throws if two geometries share an id.
            var taggingByKey = Galvoto.Compute.Placement.PlacementEngine.BuildElementGeometries(pipelineModel)
                .ToDictionary(g => g.ElementId);

            var report = new StringBuilder();
            var drawn = 0;
            var backgroundDrawnTotal = 0;
            var problems = 0;
            // Every drawn point uses the plan level's elevation in feet as its Z value, or 0 when
            // the view has no level.
            var zFeet = viewPlan.GenLevel?.Elevation ?? 0;
            var textType = GetSmallestTextNoteTypeId(doc);

            // All curves and notes are created inside this one transaction. If an exception
            // escapes before Commit, disposing the uncommitted transaction rolls back whatever was
            // drawn.
            using var trans = new Transaction(doc, "Galvoto — Elbow Background Probe");
            trans.Start();

            // The pipeline stores ids as long values, so the selection is turned into a set of
            // longs to match against DuctFittings and CollisionElements.
            var selectedIdValues = selectedIds.Select(id => id.GetIdValue()).ToHashSet();
            // Records which selected ids were handled as fittings, so the later passes report only
            // the rest.
            var seenFittingIds = new HashSet<long>();
            foreach (var fitting in pipelineModel.DuctFittings.Where(f => selectedIdValues.Contains(f.ElementId.ElementId)))
            {
                seenFittingIds.Add(fitting.ElementId.ElementId);
                if (!taggingByKey.TryGetValue(fitting.ElementId, out var tagging))
                {
                    report.AppendLine($"{fitting.ElementId} ({fitting.InstanceName}): no tagged geometry (unmapped?). Skipped.");
                    continue;
                }

                // Tagged shapes are drawn plain (crossed false) so they can be told apart from the
                // crossed background shapes.
                var taggingDrawn = DrawFootprint(doc, viewPlan, tagging, zFeet, crossed: false);
                drawn += taggingDrawn;
                if (taggingDrawn == 0)
                    report.AppendLine($"{fitting.ElementId} ({fitting.InstanceName}): tagged geometry has no precise footprint. Nothing to draw.");
                // Finds the Revit element for this fitting again, because collision extraction and
                // name resolution need the Element itself, not the pipeline record.
                var selectedElement = doc.GetElement(selectedIds.Single(id => id.GetIdValue() == fitting.ElementId.ElementId));
                var group = Galvoto.Revit.Pipeline.RevitDataBuilder.ElementGroupResolver.GetGroup(selectedElement)!.Value;
                var instanceName = Galvoto.Revit.Pipeline.RevitDataBuilder.NameResolver.ResolveResolvedInstanceName(
                    Galvoto.Revit.Pipeline.RevitDataBuilder.ResolveSelectedTaggingGroup(group, selectedElement),
                    fitting.FamilyName,
                    fitting.TypeName,
                    selectedElement,
                    configService.MappingIndex);
                // The service is cast to the concrete RevitDataBuilder to reach
                // ExtractForCollision. It gets a new empty lookup dictionary and new read caches,
                // so no cached state is carried from one fitting to the next.
                var collisionRaw = ((RevitDataBuilder)services.GetRequiredService<IRevitDataBuilder>())
                    .ExtractForCollision(
                        selectedElement,
                        group,
                        instanceName,
                        view,
                        new Dictionary<long, (double, string)>(),
                        new RevitExtractionReadCaches(),
                        null);
                report.AppendLine($"    collision extraction: group={collisionRaw?.Group} instance={collisionRaw?.InstanceName} top={collisionRaw?.TopExtensionMm} bottom={collisionRaw?.BottomExtensionMm} centerlineRadius={collisionRaw?.CenterlineRadiusMm}");
                AppendFabricationDimensions(report, selectedElement);
                // The background is built from this one raw element alone. SingleOrDefault gives
                // null when nothing is built and throws if more than one geometry comes back.
                var background = collisionRaw is null ? null : CollisionGeometryBuilder.BuildAll(
                        [collisionRaw],
                        rawResult.TaggingData.ViewContext.NonBlockingElementIds)
                    .SingleOrDefault();
                if (background is null)
                {
                    // Counts as a problem. The text note at the tagged center makes the missing
                    // background visible in the view.
                    report.AppendLine($"{fitting.ElementId} ({fitting.InstanceName}): background build returned null. Tagged rectangles drawn={taggingDrawn}.");
                    problems++;
                    // Mark the tagged center so the unresolved case is visible.
                    var markCenter = ToRevitXYZ(tagging.Center.X, tagging.Center.Y, zFeet);
                    TextNote.Create(doc, viewPlan.Id, markCenter, $"{fitting.ElementId} NO BKG", textType);
                }
                else
                {
                    var backgroundDrawn = DrawFootprint(doc, viewPlan, background, zFeet, crossed: true);
                    backgroundDrawnTotal += backgroundDrawn;

                    // Whether a background OBB covers the tagged center.
                    var covered = background.FootprintOBBs is { Count: > 0 } && CoversAll(background.FootprintOBBs, tagging.Center);
                    var taggingBox = FootprintBox(tagging.FootprintOBBs, tagging.FootprintPolygons, tagging.BoundingBox);
                    var backgroundBox = FootprintBox(background.FootprintOBBs, background.FootprintPolygons, background.BoundingBox);
                    // Signed differences between the two boxes, in mm. For example, a tagged MaxX
                    // of 1000 and a background MaxX of 1060 give overMax 60, so the background
                    // reaches 60 mm further in +X.
                    var overMin = backgroundBox.MinX - taggingBox.MinX;
                    var overMax = backgroundBox.MaxX - taggingBox.MaxX;
                    var overYMax = backgroundBox.MaxY - taggingBox.MaxY;
                    var overYMin = backgroundBox.MinY - taggingBox.MinY;
                    // Plain distance in plan between the two centers. It is only reported and does
                    // not affect the verdict.
                    var gap = Math.Sqrt((background.Center.X - tagging.Center.X) * (background.Center.X - tagging.Center.X)
                        + (background.Center.Y - tagging.Center.Y) * (background.Center.Y - tagging.Center.Y));

                    var hasTaggingPolygon = tagging.FootprintPolygons is { Count: > 0 };
                    var hasBackgroundPolygon = background.FootprintPolygons is { Count: > 0 };
                    // If either side has polygons, the comparison is by polygons and both sides
                    // need them. Otherwise both sides need OBBs. A missing shape on one side gives
                    // UNRESOLVED instead of a mismatch.
                    var comparePolygons = hasTaggingPolygon || hasBackgroundPolygon;
                    var hasBackgroundShape = comparePolygons
                        ? hasTaggingPolygon && hasBackgroundPolygon
                        : tagging.FootprintOBBs is { Count: > 0 } && background.FootprintOBBs is { Count: > 0 };
                    // Polygons must agree vertex by vertex within 1 mm. OBB mode checks only the
                    // four box edges, with 50 mm allowed; in the example above, 60 mm would be a
                    // mismatch.
                    var mismatch = comparePolygons
                        ? hasBackgroundShape && !PolygonSetsAgree(
                            tagging.FootprintPolygons!,
                            background.FootprintPolygons!,
                            toleranceMm: 1.0)
                        : hasBackgroundShape && (Math.Abs(overMin) > 50 || Math.Abs(overMax) > 50
                            || Math.Abs(overYMax) > 50 || Math.Abs(overYMin) > 50);
                    if (!hasBackgroundShape || mismatch)
                        problems++;
                    var verdict = !hasBackgroundShape
                        ? "UNRESOLVED: selected and background precise footprint types differ or are absent"
                        : mismatch
                            ? (comparePolygons ? "POLYGON MISMATCH" : "OBB EXTENT MISMATCH")
                            : (comparePolygons ? "POLYGONS AGREE: verify family boundaries visually" : "OBB EXTENTS AGREE: verify family boundaries visually");

                    // Geometry: connectors (origin + direction) and tagging ends.
                    var connectorInfo = new StringBuilder();
                    // Lists each source connector's origin, direction and size. Null direction or
                    // size values are printed as "null" so the line always has the same fields.
                    for (int i = 0; i < fitting.Connectors.Count; i++)
                    {
                        var c = fitting.Connectors[i];
                        connectorInfo.Append($" conn{i}=({c.Origin.X:F1},{c.Origin.Y:F1},{c.Origin.Z:F1})");
                        connectorInfo.Append($" dir={(c.Direction is null ? "null" : $"({c.Direction.X:F3},{c.Direction.Y:F3},{c.Direction.Z:F3})")}");
                        connectorInfo.Append($" W={c.Width?.ToString("F1") ?? "null"} H={c.Height?.ToString("F1") ?? "null"} D={c.Diameter?.ToString("F1") ?? "null"} shape={c.ConnectorShape ?? "null"};");
                    }
                    report.AppendLine($"    source connectors={fitting.Connectors.Count}; placement connectors={tagging.Connectors?.Count ?? 0}");
                    if (tagging.Connectors is not null)
                    {
                        foreach (var end in tagging.Connectors)
                            report.AppendLine($"    placement end=({end.Position.X:F1},{end.Position.Y:F1}) direction=({end.Direction.X:F3},{end.Direction.Y:F3})");
                    }

                    var bend = tagging.Bend;
                    if (bend is not null)
                    {
                        // Sweep is stored in radians and printed in degrees, so π/2 shows as 90.0.
                        report.AppendLine($"    bend center=({bend.Center.X:F1},{bend.Center.Y:F1}) radius={bend.Radius:F1} sweep={bend.SweepAngle * 180 / Math.PI:F1}");
                    }
                    else
                    {
                        report.AppendLine("    bend unavailable");
                    }

                    report.AppendLine($"{fitting.ElementId}: taggedBox=({taggingBox.MinX:F0},{taggingBox.MinY:F0})-({taggingBox.MaxX:F0},{taggingBox.MaxY:F0}) bkgBox=({backgroundBox.MinX:F0},{backgroundBox.MinY:F0})-({backgroundBox.MaxX:F0},{backgroundBox.MaxY:F0}) coversCenter={covered} dMinX={overMin:F0} dMaxX={overMax:F0} dMinY={overYMin:F0} dMaxY={overYMax:F0} gap={gap:F0} => {verdict}");
                    report.AppendLine($"    turnParam={fitting.TurnAngle?.ToString("F1") ?? "null"} topExt={fitting.TopExtensionMm?.ToString("F1") ?? "null"} botExt={fitting.BottomExtensionMm?.ToString("F1") ?? "null"} taggedC=({tagging.Center.X:F1},{tagging.Center.Y:F1}) bkgC=({background.Center.X:F1},{background.Center.Y:F1}) obbs={tagging.FootprintOBBs?.Count ?? 0}/{background.FootprintOBBs?.Count ?? 0} polygons={tagging.FootprintPolygons?.Count ?? 0}/{background.FootprintPolygons?.Count ?? 0}");
                    AppendPolygonDetails(report, "selected polygon", tagging.FootprintPolygons);
                    AppendPolygonDetails(report, "background polygon", background.FootprintPolygons);
                    // The concave outline is a single point list, so it is wrapped as a
                    // one-polygon set to reuse the polygon formatter.
                    if (tagging.ConcaveOutline is { Count: > 0 })
                        AppendPolygonDetails(report, "selected concave outline", [tagging.ConcaveOutline.ToArray()]);
                    report.AppendLine($"    {connectorInfo}");
                    // This foreach covers only the family-line report line. The braced block after
                    // it runs once per fitting, after all family lines are listed.
                    foreach (var line in fitting.Geometry.PlanLines ?? [])
                        report.AppendLine($"    family line=({line.Start.X:F1},{line.Start.Y:F1})-({line.End.X:F1},{line.End.Y:F1})");
                    {
                        // Mark each fitting so a mismatch is unmissable.
                        var markCenter = ToRevitXYZ(tagging.Center.X, tagging.Center.Y, zFeet);
                        TextNote.Create(doc, viewPlan.Id, markCenter,
                            $"{fitting.ElementId} {(!hasBackgroundShape ? "UNRESOLVED" : mismatch ? "MISMATCH" : comparePolygons ? "POLYGONS AGREE" : "OBB EXTENTS AGREE")}", textType);
                    }
                }

            }

            // Selected elements the pipeline did not model as duct fittings but extracted
            // for collision are reported and drawn as background shapes.
            var unmappedCollisionRaws = rawResult.CollisionElements
                .Where(e => selectedIdValues.Contains(e.ElementId.ElementId) && !seenFittingIds.Contains(e.ElementId.ElementId))
                .ToList();
            if (unmappedCollisionRaws.Count > 0)
            {
                // These are built together in one call and keyed by id. A raw element that
                // produces no geometry is then missing from the dictionary, and is reported as
                // having none.
                var unmappedCollision = CollisionGeometryBuilder.BuildAll(
                        unmappedCollisionRaws,
                        rawResult.TaggingData.ViewContext.NonBlockingElementIds)
                    .ToDictionary(g => g.ElementId);
                foreach (var e in unmappedCollisionRaws)
                {
                    if (!unmappedCollision.TryGetValue(e.ElementId, out var placement))
                    {
                        report.AppendLine($"{e.ElementId} ({e.Group}/{e.InstanceName}): collision-only, no geometry built. Check mapping for family/type.");
                        continue;
                    }
                    var count = DrawFootprint(doc, viewPlan, placement, zFeet, crossed: true);
                    backgroundDrawnTotal += count;
                    report.AppendLine($"{e.ElementId} ({e.Group}/{e.InstanceName}): collision-only (unmapped for tagging). Background footprint shapes drawn={count}, box=({placement.BoundingBox.MinX:F0},{placement.BoundingBox.MinY:F0})-({placement.BoundingBox.MaxX:F0},{placement.BoundingBox.MaxY:F0}) connectors={e.Connectors?.Count ?? 0}. Add mapping to get the selected/background comparison.");
                    // A note is placed only when something was drawn, because placement.Center
                    // would mark an empty spot otherwise.
                    if (count > 0)
                    {
                        var mark = ToRevitXYZ(placement.Center.X, placement.Center.Y, zFeet);
                        TextNote.Create(doc, viewPlan.Id, mark, $"{e.ElementId} UNMAPPED", textType);
                    }
                }
            }

            // Whatever is left was neither a fitting nor a collision element in the builder's
            // output, and it is only reported.
            foreach (var id in selectedIdValues.Where(id => !seenFittingIds.Contains(id) && !unmappedCollisionRaws.Any(e => e.ElementId.ElementId == id)))
                report.AppendLine($"{id}: not a duct fitting in the pipeline model (wrong category, unmapped family, or filtered type). Skipped.");

            // Commit happens before the clipboard step, so the drawings are kept even if copying
            // fails.
            trans.Commit();

            var reportText = report.ToString();
            var copied = false;
            // A clipboard failure is ignored. The report text is added to the dialog in every
            // case, and the dialog states whether the copy worked.
            try { DebugClipboard.SetText(reportText); copied = true; } catch { /* clipboard may be locked */ }

            TaskDialog.Show("Elbow Background Probe",
                $"Drew {drawn} tagged footprint shape(s) + {backgroundDrawnTotal} background footprint shape(s).\n" +
                $"Mismatched or unresolved: {problems}.\n" +
                (copied ? "Per-bend details copied to clipboard.\n\n" : "Clipboard copy failed. Details below.\n\n") +
                "Plain boundaries = selected shape. Crossed boxes or polygon vertices = background shape.\n" +
                "Both should trace the brown family outline. A selected boundary with no background mark\n" +
                "means collision geometry left metal open; a background mark outside the selected boundary\n" +
                "means collision geometry blocks air outside the fitting.\n\n" +
                reportText);

            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any failure, including a Revit API exception inside the transaction, is returned to
            // Revit as a Failed result with this message.
            message = "Elbow Background Probe failed: " + ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Adds a fabrication part's named dimensions to the report, sorted case-insensitively by name.
    /// It does nothing for elements that are not fabrication parts. Distances convert from feet to
    /// mm (for example 0.5 becomes 152.400 mm) and angles from radians to degrees. Other unit types
    /// print their raw value. Any exception is written into the report instead of stopping the
    /// probe.
    /// </summary>
    private static void AppendFabricationDimensions(StringBuilder report, Element element)
    {
        if (element is not FabricationPart fabricationPart)
            return;

        try
        {
            var dimensions = fabricationPart.GetDimensions();
            report.AppendLine($"    fabrication dimensions={dimensions?.Count ?? 0}");
            if (dimensions is null) return;
            // Dimensions with blank names are left out so that every report line has a readable
            // key.
            foreach (var dimension in dimensions
                .Where((Autodesk.Revit.DB.FabricationDimensionDefinition dimension) => !string.IsNullOrWhiteSpace(dimension.Name))
                .OrderBy(dimension => dimension.Name, StringComparer.OrdinalIgnoreCase))
            {
                var value = fabricationPart.GetDimensionValue(dimension);
                var displayValue = dimension.UnitType switch
                {
                    FabricationDimensionUnitType.Distance => $"{value * MmPerFoot:F3} mm",
                    FabricationDimensionUnitType.Angle => $"{value * 180.0 / Math.PI:F3} deg",
                    _ => $"{value:F6} internal"
                };
                report.AppendLine($"    fabrication dimension: {dimension.Name}={displayValue}");
            }
        }
        catch (Exception ex)
        {
            report.AppendLine($"    fabrication dimensions unavailable: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes one report line per polygon, labelled with its index, with vertices rounded to 0.1
    /// mm. An empty or null list writes nothing.
    /// </summary>
    private static void AppendPolygonDetails(
        StringBuilder report,
        string label,
        IReadOnlyList<Point2D[]>? polygons)
    {
        if (polygons is not { Count: > 0 })
            return;

        for (var polygonIndex = 0; polygonIndex < polygons.Count; polygonIndex++)
        {
            var points = string.Join(" ", polygons[polygonIndex].Select(
                point => $"({point.X:F1},{point.Y:F1})"));
            report.AppendLine($"    {label}[{polygonIndex}]={points}");
        }
    }

    /// <summary>
    /// Gives the axis-aligned box around every OBB corner and polygon vertex of a footprint. The
    /// given bounding box is used only when the footprint has neither.
    /// </summary>
    private static Rect2D FootprintBox(
        IReadOnlyList<OBB>? obbs,
        IReadOnlyList<Point2D[]>? polygons,
        Rect2D fallback)
    {
        var points = new System.Collections.Generic.List<Point2D>();
        if (obbs is { Count: > 0 })
        {
            foreach (var obb in obbs)
                points.AddRange(obb.GetCorners());
        }

        if (polygons is { Count: > 0 })
        {
            foreach (var polygon in polygons)
                points.AddRange(polygon);
        }

        if (points.Count == 0)
            return fallback;

        return new Rect2D(
            points.Min(point => point.X),
            points.Min(point => point.Y),
            points.Max(point => point.X),
            points.Max(point => point.Y));
    }

    /// <summary>
    /// Matches every selected polygon, one to one, to a background polygon with the same vertex
    /// count whose vertices all lie within tolerance of each other's in both directions. Vertex
    /// order and starting point do not matter. Each match is removed, so one background polygon
    /// cannot match two selected ones, and the first match found is used. For example, two squares
    /// whose corners differ by 0.5 mm agree at 1 mm tolerance.
    /// </summary>
    private static bool PolygonSetsAgree(
        IReadOnlyList<Point2D[]> selected,
        IReadOnlyList<Point2D[]> background,
        double toleranceMm)
    {
        // Differing counts cannot pair up one to one, so they fail straight away.
        if (selected.Count != background.Count)
            return false;

        var remaining = background.ToList();
        foreach (var polygon in selected)
        {
            var found = remaining.FindIndex(candidate =>
                polygon.Length == candidate.Length
                && polygon.All(point => candidate.Any(other => (point - other).Length <= toleranceMm))
                && candidate.All(point => polygon.Any(other => (point - other).Length <= toleranceMm)));
            if (found < 0)
                return false;
            remaining.RemoveAt(found);
        }

        return true;
    }

    /// <summary>Draws a geometry's precise footprint as OBB or polygon detail curves.</summary>
    private static int DrawFootprint(Document doc, View view, ElementPlacementGeometry geometry, double zFeet, bool crossed)
    {
        var drawn = 0;
        if (geometry.FootprintOBBs is { Count: > 0 })
        {
            foreach (var obb in geometry.FootprintOBBs)
            {
                if (crossed)
                    DrawObbCrossed(doc, view, obb, zFeet);
                else
                    DrawObb(doc, view, obb, zFeet);

                drawn++;
            }
        }

        if (geometry.FootprintPolygons is { Count: > 0 })
        {
            foreach (var polygon in geometry.FootprintPolygons)
            {
                DrawPolygon(doc, view, polygon, zFeet, crossed);
                drawn++;
            }
        }

        return drawn;
    }

    /// <summary>Draws a closed polygon as plan lines; crossed mode also marks each vertex.</summary>
    private static void DrawPolygon(Document doc, View view, IReadOnlyList<Point2D> polygon, double zFeet, bool markVertices)
    {
        // A single point has no edge to draw, so lists with fewer than two points are skipped.
        if (polygon.Count < 2) return;
        foreach (var (p, i) in polygon.Select((p, i) => (p, i)))
        {
            // The index wraps around, so the last vertex joins back to the first and the outline
            // is closed.
            var next = polygon[(i + 1) % polygon.Count];
            // Edges of near-zero length, such as from a repeated vertex, are skipped because a
            // bound line needs two distinct end points.
            if ((next - p).Length > 1e-6)
            {
                doc.Create.NewDetailCurve(view, Line.CreateBound(
                    ToRevitXYZ(p.X, p.Y, zFeet),
                    ToRevitXYZ(next.X, next.Y, zFeet)));
            }
            if (markVertices)
            {
                // Small cross marker at each vertex.
                (var a, var b) = (ToRevitXYZ(p.X - 15, p.Y - 15, zFeet), ToRevitXYZ(p.X + 15, p.Y + 15, zFeet));
                doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
                (a, b) = (ToRevitXYZ(p.X - 15, p.Y + 15, zFeet), ToRevitXYZ(p.X + 15, p.Y - 15, zFeet));
                doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
            }
        }
    }

    /// <summary>True when the point is inside one of the OBBs.</summary>
    private static bool CoversAll(IReadOnlyList<OBB> obbs, Point2D p)
    {
        // Projects the point onto each box's own axes. It lies inside when both projections are
        // within the half-extents, plus 1e-6 mm so that points on the edge count as inside.
        foreach (var obb in obbs)
        {
            var d = p - obb.Center;
            if (Math.Abs(d.DotProduct(obb.AxisX)) <= obb.ExtentX + 1e-6
                && Math.Abs(d.DotProduct(obb.AxisY)) <= obb.ExtentY + 1e-6)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Converts plan coordinates from mm to feet. Z is already in feet, so it is passed through
    /// unchanged.
    /// </summary>
    private static Autodesk.Revit.DB.XYZ ToRevitXYZ(double mmX, double mmY, double zFeet) =>
        new Autodesk.Revit.DB.XYZ(mmX / MmPerFoot, mmY / MmPerFoot, zFeet);

    private static void DrawObbCrossed(Document doc, View view, OBB obb, double zFeet)
    {
        DrawObb(doc, view, obb, zFeet);
        var corners = obb.GetCorners();
        // DrawObb walks the corners in perimeter order, so corners 0–2 and 1–3 are opposite, and
        // these two lines draw the box's diagonals as the X.
        for (int i = 0; i < 2; i++)
        {
            var p1 = ToRevitXYZ(corners[i].X, corners[i].Y, zFeet);
            var p2 = ToRevitXYZ(corners[i + 2].X, corners[i + 2].Y, zFeet);
            doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
        }
    }

    private static void DrawObb(Document doc, View view, OBB obb, double zFeet)
    {
        var corners = obb.GetCorners();
        // Each corner joins the next, and the last wraps back to the first, closing the box.
        for (int i = 0; i < corners.Length; i++)
        {
            var p1 = ToRevitXYZ(corners[i].X, corners[i].Y, zFeet);
            var p2 = ToRevitXYZ(corners[(i + 1) % corners.Length].X, corners[(i + 1) % corners.Length].Y, zFeet);
            doc.Create.NewDetailCurve(view, Line.CreateBound(p1, p2));
        }
    }

    /// <summary>
    /// Picks the first text note type by name, or falls back to invalid (Revit uses default type).
    /// </summary>
    private static ElementId GetSmallestTextNoteTypeId(Document doc)
    {
        // When there is no text note type, FirstOrDefault gives null and the invalid id is used
        // instead.
        return new FilteredElementCollector(doc)
            .OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>()
            .OrderBy(t => t.Name)
            .Select(t => t.Id)
            .FirstOrDefault() ?? ElementId.InvalidElementId;
    }
}
