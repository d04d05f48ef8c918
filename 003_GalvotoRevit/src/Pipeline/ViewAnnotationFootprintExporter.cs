/*
 * Measures footprints of the requested tags and of the view's marker elements in one pass, from
 * stored drawings when available and otherwise by running a Revit CustomExporter over the view
 * with a combined tag/marker context. Marker head footprints become RawViewObstacle entries, one
 * per endpoint, which are returned through an out parameter while the tag measurements are the
 * return value. Marker failures are contained so a tag batch is still produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Progress;

namespace Galvoto.Revit.Pipeline;

internal static class ViewAnnotationFootprintExporter
{
    internal static TagFootprintMeasurementBatch Measure(
        Document document,
        View view,
        IReadOnlyCollection<ElementId> tagIds,
        out IReadOnlyList<RawViewObstacle> markerObstacles,
        AnnotationScanProgress? progress = null,
        bool allowStoredDrawings = true)
    {
        progress?.CheckCancellation();
        var markerIds = CollectMarkerIds(document, view);
        var tagFilter = new HashSet<ElementId>(tagIds);
        var tagContext = new TagFootprintMeasurementExporter.MultiTagFootprintExportContext(tagFilter, progress: progress);
        var markerContext = new ViewMarkerHeadFootprintExporter.MultiMarkerHeadExportContext(markerIds, progress);
        progress?.BeginExport(tagFilter.Count + markerIds.Count);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Assigned before any export so that the early exception return and a failed marker step
        // still leave the out parameter set.
        markerObstacles = Array.Empty<RawViewObstacle>();

        if (tagFilter.Count > 0 || markerIds.Count > 0)
        {
            try
            {
                // The CustomExporter pass runs only when stored drawings are disallowed or their
                // attempt reports no success.
                var usedStoredDrawings =
                    allowStoredDrawings &&
                    TagFootprintMeasurementExporter.TryPopulateFromStoredDrawings(
                        document,
                        view,
                        tagContext,
                        markerContext,
                        progress: progress);

                if (!usedStoredDrawings)
                {
                    var combinedContext = new CombinedAnnotationExportContext(tagContext, markerContext);
                    // Annotation objects must be included for tags and markers to reach the
                    // context; ShouldStopOnError false lets the export continue past element
                    // errors.
                    var exporter = new CustomExporter(document, combinedContext)
                    {
                        Export2DIncludingAnnotationObjects = true,
                        IncludeGeometricObjects = true,
                        ShouldStopOnError = false
                    };
                    exporter.Export(view);
                }
            }
            catch (Exception ex) when (tagFilter.Count == 0 && ex is not OperationCanceledException)
            {
                // Export errors are swallowed only when no tags were requested: the tag batch is
                // returned at once and marker obstacles stay empty. When tags are present the
                // exception propagates, and cancellation always propagates.
                return TagFootprintMeasurementExporter.BuildMeasurements(document, view, tagFilter, tagContext, stopwatch, progress);
            }
            finally
            {
                // Runs after both success and failure, so a cancellation requested during export
                // is raised here.
                progress?.CheckCancellation();
            }
        }

        progress?.BeginProcessing(markerContext.Captures.Count + tagFilter.Count);

        try
        {
            // These coordinates are not drawing millimetres, which matches the TaggerMillimeters
            // default of the footprint overload called next.
            var markerHeadBatch = ViewMarkerHeadFootprintExporter.BuildMeasurements(view, markerIds, markerContext, stopwatch, progress, coordinatesAreDrawingMillimetres: false);
            markerObstacles = BuildMarkerObstacles(markerHeadBatch.Footprints, progress);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Marker head failures still leave a diagnosable tag batch below.
        }

        // Start has no effect on a running stopwatch; it only resumes timing if an earlier step
        // stopped the shared one.
        stopwatch.Start();
        return TagFootprintMeasurementExporter.BuildMeasurements(document, view, tagFilter, tagContext, stopwatch, progress);
    }

    internal static HashSet<ElementId> CollectMarkerIds(Document document, View view) =>
        new FilteredElementCollector(document, view.Id)
            .OfCategory(BuiltInCategory.OST_Viewers)
            .WhereElementIsNotElementType()
            .ToElementIds()
            .ToHashSet();

    /// <summary>
    /// The drawing frame only picks the coordinate convention: non-null means drawing-millimetre
    /// measurements tagged DrawingXy, and null means TaggerMillimeters. Failures other than
    /// cancellation yield no obstacles.
    /// </summary>
    internal static IReadOnlyList<RawViewObstacle> BuildMarkerObstacles(
        View view,
        HashSet<ElementId> markerIds,
        ViewMarkerHeadFootprintExporter.MultiMarkerHeadExportContext markers,
        ViewCoordinateFrame drawingFrame)
    {
        if (markerIds.Count == 0)
        {
            return Array.Empty<RawViewObstacle>();
        }

        try
        {
            var batch = ViewMarkerHeadFootprintExporter.BuildMeasurements(
                view,
                markerIds,
                markers,
                System.Diagnostics.Stopwatch.StartNew(),
                coordinatesAreDrawingMillimetres: drawingFrame != null);
            return BuildMarkerObstacles(
                batch.Footprints,
                coordinateSpace: drawingFrame == null
                    ? PlacementObstacleCoordinateSpace.TaggerMillimeters
                    : PlacementObstacleCoordinateSpace.DrawingXy);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<RawViewObstacle>();
        }
    }

    /// <summary>
    /// Builds one obstacle per endpoint footprint, keyed by the marker's host id, so a marker with
    /// two endpoints gives two obstacles sharing one key.
    /// </summary>
    internal static IReadOnlyList<RawViewObstacle> BuildMarkerObstacles(
        IReadOnlyDictionary<ElementId, ViewMarkerHeadFootprint> footprints,
        AnnotationScanProgress? progress = null,
        PlacementObstacleCoordinateSpace coordinateSpace = PlacementObstacleCoordinateSpace.TaggerMillimeters)
    {
        var markerObstacles = new List<RawViewObstacle>();
        foreach (var (id, footprint) in footprints)
        {
            progress?.CheckCancellation();
            // An endpoint without stub lines passes null instead of an empty list.
            foreach (var endpoint in footprint.EndpointFootprints)
            {
                markerObstacles.Add(new RawViewObstacle(
                    // Marker obstacles are discovered from concrete Revit markers in the active view.
                    ElementKey.Host(id.GetIdValue()),
                    RawViewObstacleKind.DimensionMarker,
                    endpoint.BoundingBoxMm,
                    endpoint.StubLinesMm.Count > 0 ? endpoint.StubLinesMm : null,
                    endpoint.ConvexHullPolygonMm)
                {
                    CoordinateSpace = coordinateSpace
                });
            }
        }

        return markerObstacles;
    }
}
