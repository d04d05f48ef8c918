/*
 * Both entry points gather the view's independent tags and measure them all in one export call.
 * When a scope is given, only tags whose view bounding box meets it are kept, and tags are sorted
 * by id so the output order is stable. Without a drawing frame, the view footprint exporter also
 * yields marker obstacles, which only the auto-tag caller receives. With a frame, the tag
 * footprint exporter measures in that frame. Each tag becomes an axis-aligned obstacle keyed by
 * its own id and its first tagged local host.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;
using Galvoto.Revit.Adapters.Geometry;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Reads the tags already in a view as obstacles for new tags: each tag's measured footprint (its bounding box when
/// the export drew nothing for it) and, unless skipped, its leader lines. Coordinates are tagger millimetres, or
/// drawing-frame millimetres when a frame is given.
/// </summary>
internal static class PreExistingTagObstacleCollector
{
    public static IReadOnlyList<PreExistingTagObstacle> Collect(
        Document document,
        View view,
        ViewLocalCollisionScope? scope = null,
        ViewCoordinateFrame? drawingFrame = null)
        => CollectCore(document, view, skipNativeLeaders: false, scope, drawingFrame, out _);

    /// <summary>
    /// The collision scope comes from the obstacle read area, and marker obstacles are handed back
    /// to the caller, whereas Collect discards them.
    /// </summary>
    public static IReadOnlyList<PreExistingTagObstacle> CollectForAutoTag(
        Document document,
        View view,
        bool skipNativeLeaders,
        out IReadOnlyList<RawViewObstacle> markerObstacles,
        ObstacleReadArea obstacleArea,
        ViewCoordinateFrame? drawingFrame)
        => CollectCore(document, view, skipNativeLeaders, obstacleArea.Scope, drawingFrame, out markerObstacles);

    private static IReadOnlyList<PreExistingTagObstacle> CollectCore(
        Document document,
        View view,
        bool skipNativeLeaders,
        ViewLocalCollisionScope? scope,
        ViewCoordinateFrame? drawingFrame,
        out IReadOnlyList<RawViewObstacle> markerObstacles)
    {
        // The out value is set before any return, so every path assigns it. It stays empty when a
        // drawing frame is used or there are no tags.
        markerObstacles = Array.Empty<RawViewObstacle>();
        var tags = new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(IndependentTag))
            .Cast<IndependentTag>()
            .Where(tag => scope is null || scope.IntersectsAnnotationBox(tag.get_BoundingBox(view), out _))
            .OrderBy(tag => tag.Id.GetIdValue())
            .ToList();
        // With no tags in scope, the export is skipped entirely.
        if (tags.Count == 0)
        {
            return Array.Empty<PreExistingTagObstacle>();
        }

        var tagIds = tags.Select(tag => tag.Id).ToList();
        var measurements = drawingFrame is null
            ? ViewAnnotationFootprintExporter.Measure(document, view, tagIds, out markerObstacles, new AnnotationScanProgress()).Measurements
            : new TagFootprintMeasurementExporter().Measure(document, view, tagIds, new AnnotationScanProgress(), drawingFrame).Measurements;
        var space = drawingFrame is null
            ? PlacementObstacleCoordinateSpace.TaggerMillimeters
            : PlacementObstacleCoordinateSpace.DrawingXy;

        var obstacles = new List<PreExistingTagObstacle>(tags.Count);
        foreach (var tag in tags)
        {
            Rect2D envelope;
            IReadOnlyList<LeaderSegment2D> leaders = [];
            if (measurements.TryGetValue(tag.Id, out var measurement))
            {
                envelope = ToRectMm(measurement.Bounds);
                // Leaders are kept only when the tag has a leader and the caller did not ask to
                // skip native leaders. Tags that fall back to their bounding box never carry
                // leaders.
                if (!skipNativeLeaders && tag.HasLeader)
                {
                    leaders = measurement.ExportedSegments;
                }
            }
            else if (drawingFrame is null && tag.get_BoundingBox(view) is { } box)
            {
                envelope = new Rect2D(box.Min.X.ToMm(), box.Min.Y.ToMm(), box.Max.X.ToMm(), box.Max.Y.ToMm());
            }
            else
            {
                continue;
            }

            // A tag with no tagged local element gets the default host key.
            var host = tag.GetTaggedLocalElementIdsCompat().FirstOrDefault();
            obstacles.Add(new PreExistingTagObstacle(
                ElementKey.Host(tag.Id.GetIdValue()),
                host is null ? default : ElementKey.Host(host.GetIdValue()),
                TagFootprint2D.AxisAligned(envelope))
            {
                CoordinateSpace = space,
                LeaderSegments = leaders
            });
        }

        return obstacles;
    }

    private static Rect2D ToRectMm(TagFootprintBounds2D bounds) =>
        new(bounds.MinX.ToMm(), bounds.MinY.ToMm(), bounds.MaxX.ToMm(), bounds.MaxY.ToMm());
}
