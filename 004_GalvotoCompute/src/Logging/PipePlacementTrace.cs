/*
 * Writes one PIPE_ACCEPT JSON line for an accepted group of pipe tags when tracing is on. It
 * gathers every box the tags occupy, namely footprints, drawn leader boxes and text boxes, and
 * queries the spatial index around each of them to find nearby entries. Each nearby entry is
 * logged with its shapes and whether it really overlaps any of those boxes, next to the request
 * frame, the optional crop polygon and each tag's leader points, all in model millimetres in world
 * XY.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;

namespace Galvoto.Compute.Logging
{
    public static class PipePlacementTrace
    {
        public static void Accepted(
            string combId,
            PipeLeaderRequest request,
            IReadOnlyList<PlacedTag> tags,
            SpatialIndex index,
            PlacementCropBoundary? crop)
        {
            // The early return skips the index queries and intersection tests when tracing is off.
            if (!PlacementTraceLogger.Enabled) return;
            // The list holds footprints first, then leader boxes, then text boxes.
            List<OBB> placedBoxes = tags
                .Select(tag => tag.Footprint.ExactBox)
                .Concat(tags.SelectMany(tag => tag.DrawnLeaderBoxes))
                .Concat(tags.SelectMany(tag => tag.DrawnTextBoxes))
                .ToList();
            // Each query uses the box's axis-aligned bounds, so it can return entries that do not
            // actually touch; Distinct, by SpatialEntry equality, drops entries found from more
            // than one box.
            List<SpatialEntry> nearby = placedBoxes
                .SelectMany(box => index.Query(box.ToAABB()))
                .Distinct()
                .ToList();
            // intersectsPlacedBox picks the most exact shape on hand: the oriented box if present,
            // else the convex polygon if it is non-empty, else the axis-aligned bounds; a null
            // polygon makes the Length test false and falls to the bounds test, and only the hit
            // flag of the MTV result is used.
            PlacementTraceLogger.Write("PIPE_ACCEPT " + JsonSerializer.Serialize(new
            {
                combId,
                units = "model-mm-world-XY",
                hostIds = tags.Select(tag => tag.ElementId).Distinct().ToArray(),
                origin = Point(request.OriginMm),
                along = new[] { request.AlongDirection.X, request.AlongDirection.Y },
                request.AlongStartMm,
                request.AlongEndMm,
                crop = crop == null ? null : crop.Polygon.Select(Point).ToArray(),
                tags = tags.Select(tag => new
                {
                    tag.CandidateId,
                    box = Corners(tag.Footprint.ExactBox),
                    leaders = tag.DrawnLeaderBoxes.Select(Corners).ToArray(),
                    notes = tag.DrawnTextBoxes.Select(Corners).ToArray(),
                    start = tag.LeaderStartPoint == null ? null : Point(tag.LeaderStartPoint.Value),
                    elbow = tag.LeaderElbowPoint == null ? null : Point(tag.LeaderElbowPoint.Value),
                    end = tag.LeaderTouchPoint == null ? null : Point(tag.LeaderTouchPoint.Value)
                }).ToArray(),
                obstacles = nearby.Select(entry => new
                {
                    entry.ElementId,
                    entry.TagCandidateId,
                    kind = entry.Kind.ToString(),
                    bounds = new[]
                    {
                        entry.BoundingBox.MinX,
                        entry.BoundingBox.MinY,
                        entry.BoundingBox.MaxX,
                        entry.BoundingBox.MaxY
                    },
                    box = entry.OrientedBox == null ? null : Corners(entry.OrientedBox.Value),
                    polygon = entry.ConvexPolygon?.Select(Point).ToArray(),
                    intersectsPlacedBox = placedBoxes.Any(placedBox => entry.OrientedBox != null
                        ? CollisionMath.IntersectsWithMTV(placedBox, entry.OrientedBox.Value).Item1
                        : entry.ConvexPolygon?.Length > 0
                            ? CollisionMath.IntersectsWithMTV(placedBox, entry.ConvexPolygon!).Item1
                            : CollisionMath.Intersects(entry.BoundingBox, placedBox))
                }).ToArray()
            }));
        }

        private static double[] Point(Point2D point) => new[] { point.X, point.Y };
        /// <summary>
        /// Each box is written as its corners, in GetCorners order, as [x, y] pairs.
        /// </summary>
        private static double[][] Corners(OBB box) => box.GetCorners().Select(Point).ToArray();
    }
}
