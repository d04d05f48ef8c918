/*
 * Builds placement zones from a host's footprint polygons and tests tag rectangles against
 * polygons and occupied regions. The exterior band path picks the largest footprint polygon after
 * dropping near-duplicate vertices, then picks the longest edge facing the requested outward
 * direction. It then lays out a band in edge-local coordinates: t along the edge from its
 * midpoint, d along the outward vector. The range resolvers move geometry into the same kind of
 * anchor/primary/secondary frame and return the t intervals where a tag centre fits between its
 * inner and outer d lines. One 0.1 tolerance governs vertex merging, degenerate edges, side tests
 * and range slack.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Placement.Math;
using static Galvoto.Compute.Placement.Zones.CardinalRectZoneBuilder;

namespace Galvoto.Compute.Placement.Zones;

internal static class PolygonZoneBuilder
{
    private const double GeometryEpsilonMm = 0.1;
    /// <summary>
    /// Minimum dot product between an edge's outward normal and the target outward; about 0.866
    /// (cos 30°), so edges whose normal deviates more than 30° are rejected.
    /// </summary>
    private const double MinimumFacingDotForSideEdge = 0.8660254037844386;

    /// <summary>
    /// Returns null when no polygon with at least three distinct vertices exists or no edge faces
    /// outward. Because d runs along outward rather than the edge normal, the band is a
    /// parallelogram whenever the chosen edge is not exactly perpendicular to outward.
    /// </summary>
    internal static PolygonZoneGeometry? BuildExteriorBandFromPolygon(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double interTagPaddingMm,
        Vector2D outward)
    {
        var polygon = TryGetPrimaryFootprintPolygon(candidate.Geometry);
        if (polygon == null || polygon.Length < 3)
        {
            return null;
        }

        if (!TryFindBestSideEdge(
            polygon,
            candidate.Geometry.Center,
            outward,
            out var edgeStart,
            out var edgeEnd,
            out var selectedEdgeAlignment,
            out var selectedEdgeLength))
        {
            return null;
        }

        var edgeMidpoint = Midpoint(edgeStart, edgeEnd);
        var edgeAxis = (edgeEnd - edgeStart).Normalize();
        // Projecting the endpoints from their own midpoint gives (-L/2, L/2). Example: a 200 edge
        // gives (-100, 100). A 300×120 tag with padding 10 needs 320, so the range becomes (-160,
        // 160).
        var (edgeMinT, edgeMaxT) = ProjectBounds(
            new[] { edgeStart, edgeEnd },
            edgeMidpoint,
            edgeAxis);
        (edgeMinT, edgeMaxT) = ExpandBoundsToMinimumSpan(
            (edgeMinT, edgeMaxT),
            ResolveOutsideTagExtentInT(candidate) + (2d * System.Math.Max(0d, interTagPaddingMm)));

        var dMin = 0d;
        // The band starts on the edge line (d = 0) and reaches past the host offset by the tag
        // extent plus a fixed 350.
        var dMax = hostOffsetMm + ResolveOutsideTagExtentInD(candidate) + 350d;
        // These are the band corners in the order (tMin,dMin), (tMax,dMin), (tMax,dMax),
        // (tMin,dMax), forming a closed quad whose bounding box is stored in the geometry.
        var center = edgeMidpoint + (edgeAxis * edgeMinT) + (outward * dMin);
        var closestEdgePoint = edgeMidpoint + (edgeAxis * edgeMaxT) + (outward * dMin);
        var farEdgePoint = edgeMidpoint + (edgeAxis * edgeMaxT) + (outward * dMax);
        var edgePoint = edgeMidpoint + (edgeAxis * edgeMinT) + (outward * dMax);
        var debugBoundary = new[] { center, closestEdgePoint, farEdgePoint, edgePoint };

        return new PolygonZoneGeometry(
            new ZoneGeometry(
                edgeMidpoint,
                edgeAxis,
                outward,
                edgeMinT,
                edgeMaxT,
                dMin,
                dMax,
                AabbOf(debugBoundary)),
            debugBoundary,
            RunSideEdgeAlignment: selectedEdgeAlignment,
            RunSideEdgeLength: selectedEdgeLength);
    }

    /// <summary>
    /// A non-positive inset returns the input array itself, not a copy. Clipper shrinks the path
    /// with a negative delta using miter joins, miter limit 2 and 3 decimal digits of precision. A
    /// collapsed result yields an empty array, and when Clipper returns several paths only the
    /// first is kept.
    /// </summary>
    internal static Point2D[] InsetConvexPolygon(Point2D[] polygon, double insetMm)
    {
        if (insetMm <= 0d)
        {
            return polygon;
        }

        var paths = new PathsD
        {
            new PathD(polygon.Select(point => new PointD(point.X, point.Y)))
        };
        var result = Clipper.InflatePaths(
            paths,
            -insetMm,
            JoinType.Miter,
            EndType.Polygon,
            2d,
            3,
            0d);
        return result.Count == 0
            ? Array.Empty<Point2D>()
            : result[0].Select(point => new Point2D(point.x, point.y)).ToArray();
    }

    /// <summary>
    /// Keeps the normalized polygon with the largest absolute area; ties keep the earlier one.
    /// Zero-area polygons never beat the initial 0, so null also comes back when every polygon is
    /// degenerate.
    /// </summary>
    internal static Point2D[]? TryGetPrimaryFootprintPolygon(ElementPlacementGeometry geometry)
    {
        if (geometry.FootprintPolygons == null || geometry.FootprintPolygons.Count <= 0)
        {
            return null;
        }

        Point2D[]? bestPolygon = null;
        var bestArea = 0d;
        foreach (var candidatePolygon in geometry.FootprintPolygons)
        {
            var normalized = NormalizePolygon(candidatePolygon);
            if (normalized.Length < 3)
            {
                continue;
            }

            var area = System.Math.Abs(SignedArea(normalized));
            if (area <= bestArea)
            {
                continue;
            }

            bestArea = area;
            bestPolygon = normalized;
        }

        return bestPolygon;
    }

    /// <summary>
    /// Each point is compared only with the last kept point. Example: (0,0), (0.05,0), (10,0),
    /// (10,10), (0,0) drops (0.05,0) and the closing (0,0), leaving three vertices.
    /// </summary>
    private static Point2D[] NormalizePolygon(Point2D[] polygon)
    {
        var normalized = new List<Point2D>(polygon.Length);
        foreach (var point in polygon)
        {
            if (normalized.Count == 0 ||
                Distance(normalized[^1], point) > GeometryEpsilonMm)
            {
                normalized.Add(point);
            }
        }

        if (normalized.Count > 1 &&
            Distance(normalized[0], normalized[^1]) <= GeometryEpsilonMm)
        {
            normalized.RemoveAt(normalized.Count - 1);
        }

        return normalized.ToArray();
    }

    /// <summary>
    /// Boundary points count as contained; an empty corner list returns true.
    /// </summary>
    internal static bool ContainsPolygonCorners(
        Point2D[] polygon,
        IReadOnlyList<Point2D> corners)
    {
        foreach (var corner in corners)
        {
            if (!ContainsPointInPolygon(polygon, corner))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Covering all corners is not enough: a notch or hole in the union could still cut into the
    /// tag. The later loops reject a region vertex strictly inside the tag quad, or a region edge
    /// properly crossing a tag edge.
    /// </summary>
    internal static bool ContainsOccupiedRegionCorners(
        IReadOnlyList<IReadOnlyList<Point2D>> regions,
        IReadOnlyList<Point2D> corners)
    {
        foreach (var corner in corners)
        {
            if (!PolygonUnion2D.ContainsPoint(regions, corner))
            {
                return false;
            }
        }

        foreach (var region in regions)
        {
            foreach (var vertex in region)
            {
                if (IsStrictlyInsideConvexPolygon(corners, vertex))
                {
                    return false;
                }
            }

            for (var i = 0; i < region.Count; i++)
            {
                var edgeStart = region[i];
                var edgeEnd = region[(i + 1) % region.Count];
                for (var j = 0; j < corners.Count; j++)
                {
                    if (SegmentsProperlyIntersect(
                            edgeStart,
                            edgeEnd,
                            corners[j],
                            corners[(j + 1) % corners.Count]))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Each candidate pair of union intervals, taken at the tag's inner and outer d lines, is
    /// intersected and shrunk by half the tag width. Example: inner [0,500], outer [100,400], width
    /// 200 give min 200, max 300. Only these two lines are sampled.
    /// </summary>
    internal static IReadOnlyList<(double Min, double Max)> ResolveOccupiedRegionCenterRangesAtBand(
        IReadOnlyList<IReadOnlyList<Point2D>> regions,
        Point2D anchor,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        double centerD,
        double tagExtentInT,
        double tagExtentInD)
    {
        // Local X is t along primaryAxis and local Y is d along secondaryAxis, so non-vertical
        // slices cut at constant d.
        var localRegions = regions.Select(ring => ring.Select(point => new Point2D(
            (point - anchor).DotProduct(primaryAxis),
            (point - anchor).DotProduct(secondaryAxis))).ToArray()).ToArray();
        var halfT = tagExtentInT / 2d;
        var halfD = tagExtentInD / 2d;
        var innerRanges = PolygonUnion2D.Slice(localRegions, vertical: false, centerD - halfD);
        var outerRanges = PolygonUnion2D.Slice(localRegions, vertical: false, centerD + halfD);
        var resolved = new List<(double Min, double Max)>();
        foreach (var inner in innerRanges)
        {
            foreach (var outer in outerRanges)
            {
                var min = System.Math.Max(inner.Start, outer.Start) + halfT;
                var max = System.Math.Min(inner.End, outer.End) - halfT;
                if (min <= max + GeometryEpsilonMm)
                {
                    // An overshoot of up to 0.1 is tolerated and collapses to the single centre
                    // (min, min).
                    resolved.Add((min, min <= max ? max : min));
                }
            }
        }

        return resolved;
    }

    /// <summary>
    /// Single-polygon version: each slice is reduced to one span from its smallest to largest
    /// crossing, so at most one range results. It returns empty if either slice line misses the
    /// polygon.
    /// </summary>
    internal static IReadOnlyList<(double Min, double Max)> ResolvePolygonCenterRangesAtBand(
        Point2D[] polygon,
        Point2D anchor,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        double centerD,
        double tagExtentInT,
        double tagExtentInD)
    {
        var halfT = tagExtentInT / 2d;
        var halfD = tagExtentInD / 2d;
        var innerRange = ResolvePolygonSliceTRange(polygon, anchor, primaryAxis, secondaryAxis, centerD - halfD);
        if (innerRange == null)
        {
            return Array.Empty<(double Min, double Max)>();
        }

        var outerRange = ResolvePolygonSliceTRange(polygon, anchor, primaryAxis, secondaryAxis, centerD + halfD);
        if (outerRange == null)
        {
            return Array.Empty<(double Min, double Max)>();
        }

        var min = System.Math.Max(innerRange.Value.Min, outerRange.Value.Min) + halfT;
        var max = System.Math.Min(innerRange.Value.Max, outerRange.Value.Max) - halfT;
        return min <= max + GeometryEpsilonMm
            ? new[] { (min, min <= max ? max : min) }
            : Array.Empty<(double Min, double Max)>();
    }

    /// <summary>
    /// An empty point list returns (+∞, −∞).
    /// </summary>
    internal static (double Min, double Max) ProjectBounds(
        IReadOnlyList<Point2D> points,
        Point2D anchor,
        Vector2D axis)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var point in points)
        {
            var value = (point - anchor).DotProduct(axis);
            if (value < min)
            {
                min = value;
            }

            if (value > max)
            {
                max = value;
            }
        }

        return (min, max);
    }

    /// <summary>
    /// The corner order matches the band quad built in BuildExteriorBandFromPolygon.
    /// </summary>
    internal static IReadOnlyList<Point2D> BuildBoundaryFromFrame(ZoneGeometry geometry)
    {
        return new[]
        {
            geometry.Anchor + (geometry.PrimaryAxis * geometry.TMin) + (geometry.SecondaryAxis * geometry.DMin),
            geometry.Anchor + (geometry.PrimaryAxis * geometry.TMax) + (geometry.SecondaryAxis * geometry.DMin),
            geometry.Anchor + (geometry.PrimaryAxis * geometry.TMax) + (geometry.SecondaryAxis * geometry.DMax),
            geometry.Anchor + (geometry.PrimaryAxis * geometry.TMin) + (geometry.SecondaryAxis * geometry.DMax)
        };
    }

    /// <summary>
    /// Rect2D receives (minX, minY, maxX, maxY); an empty list yields infinite bounds.
    /// </summary>
    internal static Rect2D AabbOf(IReadOnlyList<Point2D> points)
    {
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var point in points)
        {
            if (point.X < minX)
            {
                minX = point.X;
            }

            if (point.X > maxX)
            {
                maxX = point.X;
            }

            if (point.Y < minY)
            {
                minY = point.Y;
            }

            if (point.Y > maxY)
            {
                maxY = point.Y;
            }
        }

        return new Rect2D(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Works for either winding: every edge must put the point on the same side. A cross value
    /// within tolerance means the point is near an edge line, so boundary points are not strictly
    /// inside. The cross value scales with edge length, so the distance tolerance is 0.1 divided by
    /// the edge length.
    /// </summary>
    private static bool IsStrictlyInsideConvexPolygon(
        IReadOnlyList<Point2D> polygon,
        Point2D point)
    {
        var hasPositive = false;
        var hasNegative = false;
        for (var i = 0; i < polygon.Count; i++)
        {
            var start = polygon[i];
            var cross = Cross(polygon[(i + 1) % polygon.Count] - start, point - start);
            if (cross > GeometryEpsilonMm)
            {
                hasPositive = true;
            }
            else if (cross < -GeometryEpsilonMm)
            {
                hasNegative = true;
            }
            else
            {
                return false;
            }

            if (hasPositive && hasNegative)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only when each segment's endpoints lie strictly on opposite sides of the other;
    /// touching, shared endpoints and collinear overlap return false.
    /// </summary>
    private static bool SegmentsProperlyIntersect(
        Point2D firstStart,
        Point2D firstEnd,
        Point2D secondStart,
        Point2D secondEnd)
    {
        var first1 = Cross(firstEnd - firstStart, secondStart - firstStart);
        var first2 = Cross(firstEnd - firstStart, secondEnd - firstStart);
        var second1 = Cross(secondEnd - secondStart, firstStart - secondStart);
        var second2 = Cross(secondEnd - secondStart, firstEnd - secondStart);
        return first1 * first2 < -(GeometryEpsilonMm * GeometryEpsilonMm) &&
               second1 * second2 < -(GeometryEpsilonMm * GeometryEpsilonMm);
    }

    private static double Cross(Vector2D first, Vector2D second) =>
        (first.X * second.Y) - (first.Y * second.X);

    /// <summary>
    /// The longest facing edge wins. An edge within 0.1 of the best length replaces it when its
    /// alignment is not worse by more than 0.1. Later edges win exact ties.
    /// </summary>
    private static bool TryFindBestSideEdge(
        IReadOnlyList<Point2D> polygon,
        Point2D hostCenter,
        Vector2D targetOutward,
        out Point2D edgeStart,
        out Point2D edgeEnd,
        out double selectedEdgeAlignment,
        out double selectedEdgeLength)
    {
        edgeStart = default;
        edgeEnd = default;
        selectedEdgeAlignment = 0d;
        selectedEdgeLength = 0d;
        // Rotating outward by 90° gives the ideal side direction, so alignment is the absolute
        // cosine between the edge and that direction.
        var desired = targetOutward.Rotate90CCW();
        var bestAlignment = double.NegativeInfinity;
        var bestLength = double.NegativeInfinity;

        for (var index = 0; index < polygon.Count; index++)
        {
            var start = polygon[index];
            var end = polygon[(index + 1) % polygon.Count];
            var delta = end - start;
            var length = delta.Length;
            if (length <= GeometryEpsilonMm)
            {
                continue;
            }

            var edgeOutward = ResolveEdgeNormalAwayFromHostCenter(start, end, hostCenter);
            if (edgeOutward.DotProduct(targetOutward) < MinimumFacingDotForSideEdge)
            {
                continue;
            }

            var axis = delta / length;
            var alignment = System.Math.Abs(axis.DotProduct(desired));
            if (length >= bestLength - GeometryEpsilonMm &&
                (System.Math.Abs(length - bestLength) > GeometryEpsilonMm ||
                 alignment >= bestAlignment - GeometryEpsilonMm))
            {
                bestAlignment = alignment;
                bestLength = length;
                edgeStart = start;
                edgeEnd = end;
            }
        }

        // The alignment is still −∞ only when no edge passed the length and facing filters.
        if (double.IsNegativeInfinity(bestAlignment))
        {
            return false;
        }

        selectedEdgeAlignment = bestAlignment;
        selectedEdgeLength = bestLength;
        return true;
    }

    /// <summary>
    /// Compares both perpendiculars against the vector from host centre to edge midpoint and keeps
    /// the one pointing further away; ties pick the left one. Example: edge (0,10)→(10,10) with
    /// centre (5,0) gives toHost (0,10), so the normal pointing +Y is chosen.
    /// </summary>
    private static Vector2D ResolveEdgeNormalAwayFromHostCenter(
        Point2D start,
        Point2D end,
        Point2D hostCenter)
    {
        var edgeAxis = (end - start).Normalize();
        var toHost = Midpoint(start, end) - hostCenter;
        var left = edgeAxis.Rotate90CCW();
        var right = edgeAxis.Rotate90CW();
        return left.DotProduct(toHost) >= right.DotProduct(toHost)
            ? left
            : right;
    }

    /// <summary>
    /// Both extents use the larger tag dimension, so the band is large enough for either tag
    /// orientation.
    /// </summary>
    internal static double ResolveOutsideTagExtentInT(PlacementCandidate candidate) =>
        System.Math.Max(candidate.TagSize.WidthMm, candidate.TagSize.HeightMm);

    internal static double ResolveOutsideTagExtentInD(PlacementCandidate candidate) =>
        System.Math.Max(candidate.TagSize.WidthMm, candidate.TagSize.HeightMm);

    /// <summary>
    /// Grows symmetrically about the current centre; a span already wide enough is returned
    /// unchanged.
    /// </summary>
    private static (double Min, double Max) ExpandBoundsToMinimumSpan(
        (double Min, double Max) bounds,
        double minimumSpan)
    {
        if (bounds.Max - bounds.Min >= minimumSpan)
        {
            return bounds;
        }

        var center = (bounds.Min + bounds.Max) / 2d;
        var half = minimumSpan / 2d;
        return (center - half, center + half);
    }

    /// <summary>
    /// Collects the t of every point where the polygon boundary meets the line d = sliceD. An edge
    /// lying on the line contributes both endpoints. Other edges with nearly equal endpoint d are
    /// skipped to avoid dividing by almost zero. Returns null when nothing crosses.
    /// </summary>
    private static (double Min, double Max)? ResolvePolygonSliceTRange(
        Point2D[] polygon,
        Point2D anchor,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        double sliceD)
    {
        var crossings = new List<double>();
        for (var i = 0; i < polygon.Length; i++)
        {
            var start = polygon[i];
            var end = polygon[(i + 1) % polygon.Length];
            var startD = (start - anchor).DotProduct(secondaryAxis);
            var endD = (end - anchor).DotProduct(secondaryAxis);
            var startT = (start - anchor).DotProduct(primaryAxis);
            var endT = (end - anchor).DotProduct(primaryAxis);

            if (System.Math.Abs(startD - sliceD) <= GeometryEpsilonMm &&
                System.Math.Abs(endD - sliceD) <= GeometryEpsilonMm)
            {
                crossings.Add(startT);
                crossings.Add(endT);
                continue;
            }

            if ((startD <= sliceD && endD >= sliceD) ||
                (endD <= sliceD && startD >= sliceD))
            {
                var denominator = endD - startD;
                if (System.Math.Abs(denominator) <= GeometryEpsilonMm)
                {
                    continue;
                }

                var t = (sliceD - startD) / denominator;
                if (t < -0.1d || t > 1.1d)
                {
                    continue;
                }

                crossings.Add(startT + (t * (endT - startT)));
            }
        }

        return crossings.Count == 0
            ? null
            : (crossings.Min(), crossings.Max());
    }

    /// <summary>
    /// Even-odd ray cast towards +X, pairing each vertex with its predecessor. Any point on an edge
    /// returns true at once.
    /// </summary>
    private static bool ContainsPointInPolygon(Point2D[] polygon, Point2D point)
    {
        var inside = false;
        for (var i = 0; i < polygon.Length; i++)
        {
            var start = polygon[i];
            var end = polygon[(i + polygon.Length - 1) % polygon.Length];
            if (IsPointOnSegment(point, end, start))
            {
                return true;
            }

            var intersects = start.Y > point.Y != end.Y > point.Y;
            if (!intersects)
            {
                continue;
            }

            // Division is safe: intersects implies the two Y values lie on opposite sides of
            // point.Y, so they differ.
            var intersectionX = ((end.X - start.X) * (point.Y - start.Y) / (end.Y - start.Y)) + start.X;
            if (point.X < intersectionX)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// The projection is not divided by the length, so it is compared against the squared length.
    /// The 0.1 slack is therefore in squared units, as is the cross test's in length-scaled units.
    /// </summary>
    private static bool IsPointOnSegment(Point2D point, Point2D start, Point2D end)
    {
        var segment = end - start;
        var toPoint = point - start;
        var cross = (segment.X * toPoint.Y) - (segment.Y * toPoint.X);
        if (System.Math.Abs(cross) > GeometryEpsilonMm)
        {
            return false;
        }

        var projection = toPoint.DotProduct(segment);
        if (projection < -0.1d)
        {
            return false;
        }

        var lengthSquared = (segment.X * segment.X) + (segment.Y * segment.Y);
        return projection <= lengthSquared + GeometryEpsilonMm;
    }

    private static Point2D Midpoint(Point2D a, Point2D b) =>
        new((a.X + b.X) / 2d, (a.Y + b.Y) / 2d);

    /// <summary>
    /// Shoelace formula: the sign depends on winding, so callers take the absolute value.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point2D> polygon)
    {
        var sum = 0d;
        for (var i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            sum += (current.X * next.Y) - (next.X * current.Y);
        }

        return sum / 2d;
    }

    /// <summary>
    /// BuildExteriorBandFromPolygon fills only the edge alignment and length; the interior polygon
    /// and regions stay null unless set elsewhere.
    /// </summary>
    internal sealed record PolygonZoneGeometry(
        ZoneGeometry Geometry,
        IReadOnlyList<Point2D> DebugBoundary,
        Point2D[]? InteriorPolygon = null,
        double? RunSideEdgeAlignment = null,
        double? RunSideEdgeLength = null,
        IReadOnlyList<IReadOnlyList<Point2D>>? InteriorRegions = null);

    private static double Distance(Point2D a, Point2D b) => (a - b).Length;
}
