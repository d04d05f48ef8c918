/*
 * Outlines the spatial-index HostBody entries of the selected elements as detail lines in the
 * active floor plan, ceiling plan or section view. Execute checks the view, takes the current
 * selection or prompts for one, and builds tagging data and geometry. It then indexes the placed,
 * non-blocking and supplemental geometry together and keeps the HostBody entries whose ids were
 * selected. Each entry is drawn inside one transaction by DrawObb, DrawPolygon or DrawAabb, and
 * all three pass their points through ToPlotXYZ and TryCreateDetailLine. Source coordinates are in
 * millimetres: with no section frame they become feet at the level elevation, otherwise they are
 * unprojected onto the section cut plane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Adapters.Geometry;
using Galvoto.Revit.Adapters.Views;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using InvalidOperationException = System.InvalidOperationException;

// Draws via Document.Create.NewDetailCurve(view, ...).
// Open the intended view first; Ctrl+Z removes lines.

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Debug-only: highlights each selected element's precise OBB / convex polygon from the spatial index.
    /// Floor / Ceiling plan: plan OBBs. Section: geometry is drawn in the section cut plane
    /// through the view coordinate frame.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DebugDrawHostBodyCommand : IExternalCommand
    {
        /// <summary>
        /// Revit internal lengths are in feet, so dividing by this turns 609.6 mm into 2.0 ft.
        /// </summary>
        private const double MmPerFoot = 304.8;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var services = GalvotoApplication.EnsureServices();
                var configService = services.GetRequiredService<IConfigService>();
                // Reload runs before Current is read further down, so the command uses
                // configuration loaded at this point.
                configService.Reload();

                var ambientContextScopeFactory = services.GetRequiredService<IRevitContextScopeFactory>();
                var ambientRevitContextAccessor = services.GetRequiredService<IRevitContextAccessor>();
                // The using declaration keeps this ambient scope open until Execute returns;
                // GetRequiredContext on the next statement reads the context it installs.
                using var commandContextLifetime = ambientContextScopeFactory.BeginScope(
                    new RevitCommandContext(commandData.Application));
                var commandContext = ambientRevitContextAccessor.GetRequiredContext();

                var document = commandContext.Document
                    ?? throw new InvalidOperationException("DebugDrawHostBodyCommand: no active document.");

                // The pattern binds targetView only when a UI document and active view both exist.
                if (commandContext.UiDocument?.ActiveView is not { } targetView)
                    throw new InvalidOperationException("DebugDrawHostBodyCommand: no active view.");

                var activeViewPlan = targetView as ViewPlan;

                // Only ViewPlan instances or Section views go on; any other view type cancels with
                // a dialog rather than failing.
                if (activeViewPlan is null && targetView.ViewType != ViewType.Section)
                {
                    TaskDialog.Show(
                        "Galvoto Debug Draw Host Body",
                        "This command only works in Floor Plan, Ceiling Plan, or Section views.");
                    return Result.Cancelled;
                }

                // Sections must yield a placement context before anything is built; when Context
                // is null, the failure code is turned into readable text for the dialog.
                if (activeViewPlan is null)
                {
                    var sectionGate = RevitViewContextReader.ReadSectionPlacementContext(targetView);
                    if (sectionGate.Context is null)
                    {
                        TaskDialog.Show(
                            "Galvoto Debug Draw Host Body",
                            $"Cannot run in this section view: {DescribeSectionGateFailure(sectionGate)}\n\n" +
                            "Use an active, single, unsplit rectangular model crop with annotation crop disabled.");
                        return Result.Cancelled;
                    }
                }

                var config = configService.Current;

                UIDocument uiDoc;
                ICollection<ElementId> elementIds;
                try
                {
                    uiDoc = commandContext.UiDocument
                        ?? throw new InvalidOperationException("No active UI document.");
                    // Copying into a list fixes the set of ids for the count check and all later
                    // enumeration.
                    elementIds = uiDoc.Selection.GetElementIds().ToList();
                    // A preselection is used as is; the pick prompt appears only when nothing is
                    // selected.
                    if (elementIds.Count == 0)
                    {
                        elementIds = uiDoc.Selection.PickObjects(ObjectType.Element,
                            "Select elements to draw HostBody entries, then click Finish.")
                            .Select(r => r.ElementId)
                            .ToList();
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Pressing Esc during PickObjects throws this exception, which is reported as
                    // a cancel rather than a failure.
                    return Result.Cancelled;
                }

                // Finishing the pick without choosing anything leaves the list empty.
                if (elementIds.Count == 0)
                {
                    TaskDialog.Show("Galvoto Debug Draw Host Body", "No elements selected.");
                    return Result.Cancelled;
                }

                var buildResult = services.GetRequiredService<IRevitDataBuilder>()
                    .Build(config, elementIds, null);
                var tagData = services.GetRequiredService<ICustomDataBuilder>()
                    .Build(buildResult.TaggingData, config);
                // BuildElementGeometries receives only tagData, so the view placement geometry
                // must be copied onto it first.
                tagData.ViewPlacementGeometry = buildResult.ViewPlacementGeometry;
                var existingPlaced = PlacementEngine.BuildElementGeometries(tagData);
                // Selected elements missing from existingPlaced, whose ids are passed in as the
                // exclusion set, get their geometry here, so they still appear in the index.
                var extra = DebugSelectedGeometryBuilder.BuildUnmappedSelectedGeometry(
                    services,
                    config,
                    buildResult.TaggingData.ViewContext,
                    document,
                    targetView,
                    elementIds,
                    ReadOnlySetHelper.Create(existingPlaced.Select(geometry => geometry.ElementId.ElementId).ToHashSet()));
                // Non-blocking collision geometry for ids already covered by the supplemental set
                // is filtered out, so such an element is not indexed twice.
                var supplementalIds = extra.Select(geometry => geometry.ElementId).ToHashSet();
                var connectedNonBlocking = CollisionGeometryBuilder.BuildAll(
                    buildResult.CollisionElements,
                    buildResult.TaggingData.ViewContext.NonBlockingElementIds)
                    .Where(geometry => !supplementalIds.Contains(geometry.ElementId));
                var allGeometry = existingPlaced.Concat(connectedNonBlocking).Concat(extra).ToList();
                var spatialIndex = PlacementOrchestrator.BuildSpatialIndex(allGeometry);
                var selectedIdsSet = new HashSet<long>(elementIds.Select(id => id.GetIdValue()));

                // In a section activeViewPlan is null and zFeet becomes 0.0; it only matters when
                // no section frame is present.
                double zFeet = ((Autodesk.Revit.DB.View)activeViewPlan)?.GenLevel?.Elevation ?? 0.0;
                var sectionFrame = tagData.ViewPlacementGeometry?.Context.CoordinateFrame;

                // These geometries are used only for the element count in the final dialog.
                var plotGeometries = allGeometry
                    .Where(g => selectedIdsSet.Contains(g.ElementId.ElementId))
                    .ToList();
                // Only HostBody entries belonging to selected ids are drawn; other entry kinds in
                // the index are ignored.
                var entries = spatialIndex.GetUniqueEntries()
                    .Where(entry =>
                        selectedIdsSet.Contains(entry.ElementId.ElementId) &&
                        entry.Kind == SpatialEntryKind.HostBody)
                    .ToList();

                int drawn = 0;
                // One transaction holds every line, so a single undo removes them all; if an
                // exception escapes before Commit, disposing the transaction rolls it back.
                using var transaction = new Transaction(document, "Galvoto — Debug Draw Host Body");
                transaction.Start();

                foreach (var entry in entries)
                {
                    // Preference order: oriented box first, then a convex polygon with at least
                    // three vertices, otherwise the axis-aligned box drawn in gray.
                    if (entry.OrientedBox.HasValue)
                    {
                        DrawObb(document, targetView, entry.OrientedBox.Value, zFeet,
                            new Autodesk.Revit.DB.Color(0, 204, 0), sectionFrame);
                    }
                    else if (entry.ConvexPolygon is { Length: >= 3 })
                    {
                        DrawPolygon(document, targetView, entry.ConvexPolygon, zFeet,
                            new Autodesk.Revit.DB.Color(0, 204, 0), sectionFrame);
                    }
                    else
                    {
                        DrawAabb(document, targetView, entry.BoundingBox, zFeet,
                            new Autodesk.Revit.DB.Color(128, 128, 128), sectionFrame);
                    }

                    // This counts entries, not lines, so an entry whose edges were all skipped or
                    // failed is still counted.
                    drawn++;
                }

                transaction.Commit();

                TaskDialog.Show(
                    "Galvoto Debug Draw Host Body",
                    $"Drew {drawn} HostBody entry/entries for {plotGeometries.Count} element(s).\n\n" +
                    "Green = precise OBB or convex polygon, Gray = AABB fallback\n\n" +
                    "Undo (Ctrl+Z) to remove.");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancellation raised by Revit after the pick stage also ends as Cancelled.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The error is logged, returned through message for Revit, and shown in a dialog.
                Logger.Error($"Debug Draw Spatial Entries: {ex.Message}");
                message = $"Debug Draw Spatial Entries failed: {ex.Message}";
                TaskDialog.Show("Galvoto", message);
                return Result.Failed;
            }
        }

        private static void DrawObb(
            Document doc,
            Autodesk.Revit.DB.View view,
            OBB obb,
            double zFeet,
            Autodesk.Revit.DB.Color color,
            ViewCoordinateFrame? sectionFrame)
        {
            // Edge i joins corner i to corner i+1, and the modulo closes the loop from the last
            // corner back to the first; only X and Y of each corner are used.
            var corners = obb.GetCorners();
            for (int i = 0; i < corners.Length; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % corners.Length];
                TryCreateDetailLine(
                    doc,
                    view,
                    ToPlotXYZ(a.X, a.Y, zFeet, sectionFrame),
                    ToPlotXYZ(b.X, b.Y, zFeet, sectionFrame),
                    color);
            }
        }

        private static void DrawPolygon(
            Document doc,
            Autodesk.Revit.DB.View view,
            Point2D[] polygon,
            double zFeet,
            Autodesk.Revit.DB.Color color,
            ViewCoordinateFrame? sectionFrame)
        {
            // The same closed walk as DrawObb: with 4 vertices the edges are 0-1, 1-2, 2-3 and
            // 3-0.
            for (int i = 0; i < polygon.Length; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Length];
                TryCreateDetailLine(
                    doc,
                    view,
                    ToPlotXYZ(a.X, a.Y, zFeet, sectionFrame),
                    ToPlotXYZ(b.X, b.Y, zFeet, sectionFrame),
                    color);
            }
        }

        private static void DrawAabb(
            Document doc,
            Autodesk.Revit.DB.View view,
            Rect2D rect,
            double zFeet,
            Autodesk.Revit.DB.Color color,
            ViewCoordinateFrame? sectionFrame)
        {
            // The corners go (min,min), (max,min), (max,max), (min,max), so the four edges trace
            // the rectangle's outline.
            var p1 = ToPlotXYZ(rect.MinX, rect.MinY, zFeet, sectionFrame);
            var p2 = ToPlotXYZ(rect.MaxX, rect.MinY, zFeet, sectionFrame);
            var p3 = ToPlotXYZ(rect.MaxX, rect.MaxY, zFeet, sectionFrame);
            var p4 = ToPlotXYZ(rect.MinX, rect.MaxY, zFeet, sectionFrame);

            TryCreateDetailLine(doc, view, p1, p2, color);
            TryCreateDetailLine(doc, view, p2, p3, color);
            TryCreateDetailLine(doc, view, p3, p4, color);
            TryCreateDetailLine(doc, view, p4, p1, color);
        }

        private static void TryCreateDetailLine(Document doc, Autodesk.Revit.DB.View view,
            XYZ a, XYZ b, Autodesk.Revit.DB.Color color)
        {
            // Edges shorter than 0.001 ft, about 0.3 mm, are skipped because Line.CreateBound
            // rejects curves that are too short.
            if (a.DistanceTo(b) < 0.001)
                return;

            // Any failure is swallowed per edge, so one bad edge does not abort the remaining
            // lines or the transaction.
            try
            {
                var line = Autodesk.Revit.DB.Line.CreateBound(a, b);
                var detailCurve = doc.Create.NewDetailCurve(view, line);
                if (detailCurve is not null && color is not null)
                {
                    // The colour is applied as a per-element graphics override in this view only,
                    // not as a line style.
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(color);
                    view.SetElementOverrides(detailCurve.Id, ogs);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For example, (3048 mm, 1524 mm) becomes (10 ft, 5 ft), with zFeet used as given.
        /// </summary>
        private static XYZ ToRevitXYZ(double xMm, double yMm, double zFeet) =>
            new(xMm / MmPerFoot, yMm / MmPerFoot, zFeet);

        /// <summary>
        /// A section frame takes precedence; zFeet is then ignored and the point lies on the cut
        /// plane.
        /// </summary>
        private static XYZ ToPlotXYZ(
            double xMm,
            double yMm,
            double zFeet,
            ViewCoordinateFrame? sectionFrame) =>
            sectionFrame is not null
                ? ToSectionPlaneXYZ(sectionFrame, xMm, yMm)
                : ToRevitXYZ(xMm, yMm, zFeet);

        private static XYZ ToSectionPlaneXYZ(ViewCoordinateFrame frame, double xMm, double yMm)
        {
            // viewZMm = 0: the section cut plane.
            var modelMm = frame.UnprojectViewPointToModelMm(new Point2D(xMm, yMm), 0.0);
            // The model point comes back in millimetres and each axis is converted to Revit
            // internal length.
            return new XYZ(
                RevitUnitConverter.ToInternalLength(modelMm.X),
                RevitUnitConverter.ToInternalLength(modelMm.Y),
                RevitUnitConverter.ToInternalLength(modelMm.Z));
        }

        /// <summary>
        /// Known failure codes map to advice for the dialog; any other code falls through to the
        /// generic text.
        /// </summary>
        private static string DescribeSectionGateFailure(ViewPlacementContextReadResult gate) =>
            gate.Failure switch
            {
                ViewPlacementContextFailure.AnnotationCropActiveUnsupported =>
                    "the annotation crop is active (turn annotation crop off)",
                ViewPlacementContextFailure.AnnotationCropReadFailed =>
                    "the annotation crop state could not be read",
                ViewPlacementContextFailure.InvalidViewScale =>
                    "the view scale is invalid",
                ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable =>
                    "the model crop is not an active, single, unsplit rectangle",
                _ =>
                    "the section placement context is unsupported"
            };
    }
}
