/*
 * Decides whether the straight corridor from a host center to a tag center is blocked by any
 * indexed element other than the host. Check gets candidates from the spatial index by the
 * corridor's bounding box. It then confirms each one with an exact test chosen by the entry's
 * shape: oriented box, convex polygon or axis-aligned box. Both box tests reduce to slab clipping
 * in the box's own frame, while the polygon test combines edge crossings with a midpoint
 * containment test. When the caller allows it, a confirmed body entry is excused if TouchesHost
 * finds that element overlapping the host footprint.
 */
using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Default keep-out segment-intersection test. Queries spatial entries whose bounding box
/// touches the inflated corridor AABB, then runs an exact open-segment test against each entry's
/// oriented or convex footprint. Endpoint-only contacts are intentionally ignored so tag and
/// hosting-run endpoints do not become false blockers.
/// </summary>
internal sealed class OutsideZoneCorridorChecker : IOutsideZoneCorridorChecker
{
    /// <summary>
    /// Tolerance on the corridor parameter t, which is 0 at the host center and 1 at the tag
    /// center, and on cross products and parallel deltas; contacts within it of either corridor end
    /// do not count as hits.
    /// </summary>
    private const double EndpointEpsilon = 1e-9;
    private const double DegenerateLengthEpsilonMm = 1e-9;

    /// <summary>
    /// Shared with TouchesHost, which queries it a second time around the host's bounding box.
    /// </summary>
    private readonly SpatialIndex _spatialIndex;

    internal OutsideZoneCorridorChecker(SpatialIndex spatialIndex)
    {
        _spatialIndex = spatialIndex;
    }

    public OutsideZoneCorridorCheckResult Check(
        Point2D hostCenter,
        Point2D tagCenter,
        ElementPlacementGeometry host,
        bool excuseBodiesTouchingHost)
    {
        // A zero-length corridor cannot cross anything, so it is reported clear without querying
        // the index.
        if ((tagCenter - hostCenter).Length <= DegenerateLengthEpsilonMm)
        {
            return new OutsideZoneCorridorCheckResult(true, null);
        }

        // Padding by 1.0 gives the box of a horizontal or vertical corridor, which is flat when
        // built from the two points, some area for the query.
        var queryBox = Rect2D.FromPoints(hostCenter, tagCenter).Inflate(1.0);
        foreach (var entry in _spatialIndex.Query(queryBox))
        {
            // The host never blocks its own corridor, and the exact shape test runs only on
            // entries the box query returned.
            if (entry.ElementId == host.ElementId
                || !OpenSegmentIntersectsEntry(hostCenter, tagCenter, entry))
            {
                continue;
            }

            // Annotations always block, and so does any body when excusing is off; with excusing
            // on, a body blocks only if it does not overlap the host. The first blocker in query
            // order is returned and later entries are not examined.
            if (entry.IsAnnotation || !excuseBodiesTouchingHost || !TouchesHost(entry.ElementId, host))
            {
                return new OutsideZoneCorridorCheckResult(false, entry);
            }
        }

        return new OutsideZoneCorridorCheckResult(true, null);
    }

    private bool TouchesHost(Galvoto.Compute.Elements.ElementKey elementId, ElementPlacementGeometry host)
    {
        // The host is modelled by its oriented box when present, else by its axis-aligned bounding
        // box, even if it also has footprint shapes.
        var hostFootprint = host.OrientedBox.HasValue
            ? TagFootprint2D.Oriented(host.OrientedBox.Value)
            : TagFootprint2D.AxisAligned(host.BoundingBox);
        // Only non-annotation entries of the given element that the index returns around the
        // host's bounding box are tested, with zero margin.
        foreach (var candidate in _spatialIndex.Query(host.BoundingBox))
        {
            if (candidate.ElementId == elementId
                && !candidate.IsAnnotation
                && SpatialEntryCollision.Intersects(hostFootprint, candidate, 0.0))
            {
                return true;
            }
        }

        return false;
    }

    private static bool OpenSegmentIntersectsEntry(Point2D a, Point2D b, SpatialEntry entry)
    {
        // Shape precedence is the oriented box first, then a non-empty convex polygon, then the
        // bounding box.
        if (entry.OrientedBox is { } orientedBox)
        {
            return OpenSegmentIntersectsObb(a, b, orientedBox);
        }

        if (entry.ConvexPolygon is { Length: > 0 } polygon)
        {
            return OpenSegmentIntersectsConvexPolygon(a, b, polygon);
        }

        return OpenSegmentIntersectsAabb(a, b, entry.BoundingBox);
    }

    /// <summary>
    /// Clips the segment slab by slab: t runs from 0 at a to 1 at b, and each axis narrows the
    /// interval [tEnter, tExit]. A corridor that starts inside the box still hits, because its
    /// interval extends past t=0.
    /// </summary>
    private static bool OpenSegmentIntersectsAabb(Point2D a, Point2D b, Rect2D box)
    {
        var tEnter = 0.0;
        var tExit = 1.0;
        if (!ClipSlab(a.X, b.X, box.MinX, box.MaxX, ref tEnter, ref tExit))
        {
            return false;
        }

        if (!ClipSlab(a.Y, b.Y, box.MinY, box.MaxY, ref tEnter, ref tExit))
        {
            return false;
        }

        // This rejects touches only at an end. Example: a=(0,0), b=(10,0) against a box with X
        // 10..12 and Y -1..1 gives tEnter=tExit=1, so no hit. A box with X 5..6 gives 0.5..0.6,
        // which is a hit.
        if (tExit < EndpointEpsilon || tEnter > 1.0 - EndpointEpsilon)
        {
            return false;
        }

        return tEnter <= tExit + EndpointEpsilon;
    }

    /// <summary>
    /// Narrows the running interval by one axis slab. When the segment is parallel to the slab
    /// (delta within tolerance), the interval is left as is and the result depends only on whether
    /// the fixed coordinate lies in min..max, bounds included.
    /// </summary>
    private static bool ClipSlab(double start, double end, double min, double max, ref double tEnter, ref double tExit)
    {
        var delta = end - start;
        if (System.Math.Abs(delta) <= EndpointEpsilon)
        {
            return start >= min && start <= max;
        }

        var inverseDelta = 1.0 / delta;
        var t1 = (min - start) * inverseDelta;
        var t2 = (max - start) * inverseDelta;
        // For a segment moving toward smaller coordinates t1 exceeds t2, so they are swapped to
        // keep t1 as the entry parameter.
        if (t1 > t2)
        {
            (t1, t2) = (t2, t1);
        }

        tEnter = System.Math.Max(tEnter, t1);
        tExit = System.Math.Min(tExit, t2);
        return tEnter <= tExit;
    }

    /// <summary>
    /// Moves both endpoints into the box frame by dot products with AxisX and AxisY about the
    /// center, then clips against the origin-centered box. These are distances comparable with the
    /// extents only when the axes are unit length and perpendicular.
    /// </summary>
    private static bool OpenSegmentIntersectsObb(Point2D a, Point2D b, OBB obb)
    {
        var localStart = new Vector2D(
            (a.X - obb.Center.X) * obb.AxisX.X + (a.Y - obb.Center.Y) * obb.AxisX.Y,
            (a.X - obb.Center.X) * obb.AxisY.X + (a.Y - obb.Center.Y) * obb.AxisY.Y);
        var localEnd = new Vector2D(
            (b.X - obb.Center.X) * obb.AxisX.X + (b.Y - obb.Center.Y) * obb.AxisX.Y,
            (b.X - obb.Center.X) * obb.AxisY.X + (b.Y - obb.Center.Y) * obb.AxisY.Y);
        var localStartPoint = new Point2D(localStart.X, localStart.Y);
        var localEndPoint = new Point2D(localEnd.X, localEnd.Y);
        var localBox = new Rect2D(-obb.ExtentX, -obb.ExtentY, obb.ExtentX, obb.ExtentY);
        return OpenSegmentIntersectsAabb(localStartPoint, localEndPoint, localBox);
    }

    private static bool OpenSegmentIntersectsConvexPolygon(Point2D a, Point2D b, IReadOnlyList<Point2D> polygon)
    {
        // Each edge runs from vertex i to the next, with the last vertex wrapping back to the
        // first; crossing any edge away from the corridor's ends is a hit.
        for (var i = 0; i < polygon.Count; i++)
        {
            var c = polygon[i];
            var d = polygon[(i + 1) % polygon.Count];
            if (OpenSegmentsIntersectInclusive(a, b, c, d))
            {
                return true;
            }
        }

        // When no edge is crossed, the corridor lies wholly inside or wholly outside the polygon,
        // so its midpoint decides which.
        return PointInConvexPolygon(
            new Point2D((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5),
            polygon);
    }

    /// <summary>
    /// Solves a + t·r = c + u·s. t is limited to the open corridor interval, and u to the closed
    /// edge so that hits at a polygon vertex count. Example: a=(0,0), b=(10,0), c=(5,-1), d=(5,1)
    /// gives denominator 20 and t=u=0.5, which is a hit.
    /// </summary>
    private static bool OpenSegmentsIntersectInclusive(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        var r = b - a;
        var s = d - c;
        var denominator = Cross(r, s);
        var qp = c - a;

        // Parallel segments that are not collinear never meet. Collinear ones project c and d onto
        // r and overlap the result with [0,1], rejecting overlaps only at a corridor end:
        // c=(10,0), d=(12,0) against the corridor above gives enter=exit=1, so no hit.
        if (System.Math.Abs(denominator) <= EndpointEpsilon)
        {
            if (System.Math.Abs(Cross(qp, r)) > EndpointEpsilon)
            {
                return false;
            }

            var rLengthSquared = r.DotProduct(r);
            if (rLengthSquared <= DegenerateLengthEpsilonMm)
            {
                return false;
            }

            var t0 = qp.DotProduct(r) / rLengthSquared;
            var t1 = (d - a).DotProduct(r) / rLengthSquared;
            var enter = System.Math.Max(0.0, System.Math.Min(t0, t1));
            var exit = System.Math.Min(1.0, System.Math.Max(t0, t1));
            return exit >= EndpointEpsilon
                && enter <= 1.0 - EndpointEpsilon
                && enter <= exit + EndpointEpsilon;
        }

        var t = Cross(qp, s) / denominator;
        var u = Cross(qp, r) / denominator;
        return t >= EndpointEpsilon
            && t <= 1.0 - EndpointEpsilon
            && u >= -EndpointEpsilon
            && u <= 1.0 + EndpointEpsilon;
    }

    private static bool PointInConvexPolygon(Point2D point, IReadOnlyList<Point2D> polygon)
    {
        // Records the side of the first edge the point is clearly off; every later non-zero turn
        // must match it, so either winding order works. An edge whose line passes through the
        // point within tolerance is skipped.
        bool? positive = null;
        for (var i = 0; i < polygon.Count; i++)
        {
            var start = polygon[i];
            var end = polygon[(i + 1) % polygon.Count];
            var turn = Cross(end - start, point - start);
            if (System.Math.Abs(turn) <= EndpointEpsilon)
            {
                continue;
            }

            var isPositive = turn > 0.0;
            positive ??= isPositive;
            if (positive.Value != isPositive)
            {
                return false;
            }
        }

        // Returns false when no edge gave a clear side, as with a degenerate polygon.
        return positive.HasValue;
    }

    /// <summary>
    /// Scalar 2D cross product, positive when b turns counterclockwise from a and zero when they
    /// are parallel.
    /// </summary>
    private static double Cross(Vector2D a, Vector2D b)
    {
        return a.X * b.Y - a.Y * b.X;
    }
}
