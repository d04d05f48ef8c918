/*
 * For each endpoint cluster, finds the rejected Arc, Curve and Polyline primitives that touch the
 * cluster's convex hull. It keeps the parts of their segments that lie within the hull's bounding
 * box grown by the stub length on every side. A primitive attaches when a vertex lies inside the
 * hull by a ray-casting test, or when a vertex is within tolerance of a hull edge by squared
 * point-to-segment distance. Clipping uses Cohen–Sutherland outcodes, and the result holds one
 * possibly empty stub list per input cluster, in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Retains the physical stub geometry for each accepted endpoint cluster. The
/// hull remains the token's detector envelope; the stubs preserve the rest of
/// the drawn line within a bounded model-space attachment tolerance.
/// </summary>
internal static class ViewMarkerStubSelector
{
    public static IReadOnlyList<IReadOnlyList<(MarkerPoint2D Start, MarkerPoint2D End)>> SelectStubs(
        IReadOnlyList<MarkerEndpointCluster2D> clusters,
        IReadOnlyList<MarkerExportPrimitive2D> rejectedPrimitives,
        double attachTolerance,
        double stubLength)
    {
        if (clusters is null) throw new ArgumentNullException(nameof(clusters));
        if (rejectedPrimitives is null) throw new ArgumentNullException(nameof(rejectedPrimitives));
        // A zero attach tolerance is allowed, and then only vertices inside the hull or exactly on
        // an edge attach. The stub length must be positive because it grows the clipping window.
        if (attachTolerance < 0)
            throw new ArgumentOutOfRangeException(nameof(attachTolerance));
        if (stubLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(stubLength));

        // Circle and FaceEdge primitives are never candidates.
        var candidates = rejectedPrimitives
            .Where(primitive =>
                primitive.Kind is MarkerExportPrimitiveKind.Arc ||
                primitive.Kind == MarkerExportPrimitiveKind.Curve ||
                primitive.Kind == MarkerExportPrimitiveKind.Polyline)
            .ToList();
        var result = new List<IReadOnlyList<(MarkerPoint2D Start, MarkerPoint2D End)>>(clusters.Count);
        foreach (var cluster in clusters)
        {
            var stubs = new List<(MarkerPoint2D Start, MarkerPoint2D End)>();
            // Fewer than three hull points enclose no area. Such clusters, like the case with no
            // candidates, still get an empty entry so that indices stay aligned with the clusters.
            if (cluster.ConvexHull.Count < 3 || candidates.Count == 0)
            {
                result.Add(stubs);
                continue;
            }

            var minX = cluster.ConvexHull.Min(point => point.X);
            var minY = cluster.ConvexHull.Min(point => point.Y);
            var maxX = cluster.ConvexHull.Max(point => point.X);
            var maxY = cluster.ConvexHull.Max(point => point.Y);
            // A primitive that attaches to several clusters contributes stubs to each of them.
            foreach (var primitive in candidates)
            {
                if (!AttachesToHull(cluster.ConvexHull, primitive.Points, attachTolerance)) continue;
                for (var i = 0; i < primitive.Points.Count - 1; i++)
                {
                    // Example: a hull box of 0..10 by 0..10 with stub length 20 gives the window
                    // -20..30, so a segment from (5,5) to (100,5) is clipped to (5,5)-(30,5).
                    if (!TryClipSegmentToRect(
                            primitive.Points[i],
                            primitive.Points[i + 1],
                            minX - stubLength,
                            minY - stubLength,
                            maxX + stubLength,
                            maxY + stubLength,
                            out var clippedStart,
                            out var clippedEnd))
                        continue;
                    // Zero-length pieces, such as a segment that touches the window only at a
                    // corner, are dropped.
                    if (SegmentLengthSquared(clippedStart, clippedEnd) > 0)
                        stubs.Add((clippedStart, clippedEnd));
                }
            }
            result.Add(stubs);
        }
        return result;
    }

    /// <summary>
    /// Only vertices are tested, so a primitive attaches when any vertex lies inside the hull or
    /// within tolerance of any hull edge. Squared distances avoid square roots.
    /// </summary>
    private static bool AttachesToHull(
        IReadOnlyList<MarkerPoint2D> hull,
        IReadOnlyList<MarkerPoint2D> points,
        double attachTolerance)
    {
        var toleranceSquared = attachTolerance * attachTolerance;
        foreach (var point in points)
        {
            if (IsInsidePolygon(hull, point)) return true;
            for (var i = 0; i < hull.Count; i++)
            {
                var edgeStart = hull[i];
                var edgeEnd = hull[(i + 1) % hull.Count];
                if (DistanceToSegmentSquared(point, edgeStart, edgeEnd) <= toleranceSquared)
                    return true;
            }
        }
        return false;
    }

    private static bool IsInsidePolygon(IReadOnlyList<MarkerPoint2D> polygon, MarkerPoint2D point)
    {
        var inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];
            // The division runs only when the edge straddles the point's Y, so pj.Y differs from
            // pi.Y and the denominator is never zero. Each crossing to the right of the point
            // flips the state.
            if (pi.Y > point.Y != pj.Y > point.Y &&
                point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static double DistanceToSegmentSquared(
        MarkerPoint2D point,
        MarkerPoint2D start,
        MarkerPoint2D end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A degenerate edge is treated as its start point.
        if (lengthSquared <= 0)
        {
            var localDx = point.X - start.X;
            var localDy = point.Y - start.Y;
            return localDx * localDx + localDy * localDy;
        }
        // t is the projection onto the line, clamped to the segment's ends. Example: point (5,3)
        // against (0,0)-(10,0) gives t 0.5, projected point (5,0) and squared distance 9.
        var t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) / lengthSquared;
        t = Math.Max(0, Math.Min(1, t));
        var projectedX = start.X + t * dx;
        var projectedY = start.Y + t * dy;
        var distanceX = projectedX - point.X;
        var distanceY = projectedY - point.Y;
        return distanceX * distanceX + distanceY * distanceY;
    }

    private static double SegmentLengthSquared(MarkerPoint2D start, MarkerPoint2D end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        return dx * dx + dy * dy;
    }

    private static bool TryClipSegmentToRect(
        MarkerPoint2D start,
        MarkerPoint2D end,
        double minX,
        double minY,
        double maxX,
        double maxY,
        out MarkerPoint2D clippedStart,
        out MarkerPoint2D clippedEnd)
    {
        clippedStart = start;
        clippedEnd = end;
        var outCodeStart = ComputeOutCode(start, minX, minY, maxX, maxY);
        var outCodeEnd = ComputeOutCode(end, minX, minY, maxX, maxY);

        while (true)
        {
            // If both endpoints are inside, the segment is accepted. If they share an outside bit,
            // both lie beyond the same side and the segment is rejected.
            if ((outCodeStart | outCodeEnd) == 0) return true;
            if ((outCodeStart & outCodeEnd) != 0) return false;

            // An outside endpoint is moved onto the boundary named by its highest set bit. That
            // endpoint lies beyond the boundary and the other does not, so the divisor used below
            // is nonzero.
            var outCode = outCodeStart != 0 ? outCodeStart : outCodeEnd;
            double x;
            double y;
            if ((outCode & 8) != 0)
            {
                x = clippedStart.X + (clippedEnd.X - clippedStart.X) * (maxY - clippedStart.Y) / (clippedEnd.Y - clippedStart.Y);
                y = maxY;
            }
            else if ((outCode & 4) != 0)
            {
                x = clippedStart.X + (clippedEnd.X - clippedStart.X) * (minY - clippedStart.Y) / (clippedEnd.Y - clippedStart.Y);
                y = minY;
            }
            else if ((outCode & 2) != 0)
            {
                y = clippedStart.Y + (clippedEnd.Y - clippedStart.Y) * (maxX - clippedStart.X) / (clippedEnd.X - clippedStart.X);
                x = maxX;
            }
            else
            {
                y = clippedStart.Y + (clippedEnd.Y - clippedStart.Y) * (minX - clippedStart.X) / (clippedEnd.X - clippedStart.X);
                x = minX;
            }

            if (outCode == outCodeStart)
            {
                clippedStart = new MarkerPoint2D(x, y);
                outCodeStart = ComputeOutCode(clippedStart, minX, minY, maxX, maxY);
            }
            else
            {
                clippedEnd = new MarkerPoint2D(x, y);
                outCodeEnd = ComputeOutCode(clippedEnd, minX, minY, maxX, maxY);
            }
        }
    }

    private static int ComputeOutCode(
        MarkerPoint2D point,
        double minX,
        double minY,
        double maxX,
        double maxY)
    {
        // The bits mean 1 left of minX, 2 right of maxX, 4 below minY and 8 above maxY; a point
        // lying on an edge counts as inside.
        var code = 0;
        if (point.X < minX) code |= 1;
        if (point.X > maxX) code |= 2;
        if (point.Y < minY) code |= 4;
        if (point.Y > maxY) code |= 8;
        return code;
    }
}
