/*
 * Turns raw annotation geometry into placement obstacles. Each polygon is replaced by its convex
 * hull, slivers and near-zero segments are dropped, and the survivors are packed into
 * RawViewObstacle records that share one element id, kind and coordinate space.
 * BuildClusteredFacePolygons first groups face fragments whose vertices lie within a tolerance of
 * each other, using a union-find over pairs pre-filtered by bounding box, and then hulls each
 * group. ComputeConvexHull and SignedArea serve both paths to reject degenerate shapes, and
 * BuildBoundingBox gives each obstacle its 3D extent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Revit.Pipeline;

internal static class ViewAnnotationObstacleGeometry
{
    /// <summary>
    /// This is a squared-length threshold, so segments shorter than 0.001 (the square root of 1e-6)
    /// are dropped.
    /// </summary>
    private const double MinSegmentLengthSqMm = 1e-6;
    /// <summary>
    /// Hulls whose absolute area is at or below this value are treated as slivers and rejected by
    /// both AssembleObstacles and BuildClusteredFacePolygons.
    /// </summary>
    private const double MinPolygonAreaMm2 = 1e-4;
    private const double FaceClusterToleranceMm = 1.0;

    /// <summary>
    /// Returns an empty list when nothing survives filtering. When only lines survive, it returns
    /// one line-only obstacle with no polygon. Otherwise it returns one obstacle per kept hull, and
    /// only the first of these carries the kept lines, so lines never appear on two obstacles.
    /// </summary>
    internal static IReadOnlyList<RawViewObstacle> AssembleObstacles(
        ElementKey elementId,
        RawViewObstacleKind kind,
        PlacementObstacleCoordinateSpace coordinateSpace,
        IReadOnlyList<IReadOnlyList<RawPoint>> polygons,
        IReadOnlyList<RawLineSegment> lines)
    {
        var convexPolygons = new List<IReadOnlyList<RawPoint>>();
        foreach (var polygon in polygons)
        {
            if (polygon.Count < 3) continue;
            // Only the hull is kept, so a concave outline loses its notches; an L shape becomes
            // its convex envelope.
            var hull = ComputeConvexHull(polygon);
            if (hull.Count < 3 || Math.Abs(SignedArea(hull)) <= MinPolygonAreaMm2) continue;
            convexPolygons.Add(hull);
        }

        var keptLines = new List<RawLineSegment>();
        foreach (var line in lines)
        {
            var dx = line.End.X - line.Start.X;
            var dy = line.End.Y - line.Start.Y;
            // For example, a segment from (0,0) to (0.0005,0) has a squared length of 2.5e-7 and
            // is dropped.
            if (dx * dx + dy * dy > MinSegmentLengthSqMm) keptLines.Add(line);
        }

        if (convexPolygons.Count == 0 && keptLines.Count == 0) return Array.Empty<RawViewObstacle>();

        var result = new List<RawViewObstacle>(Math.Max(1, convexPolygons.Count));
        if (convexPolygons.Count == 0)
        {
            result.Add(new RawViewObstacle(
                elementId, kind, BuildBoundingBox(null, keptLines), keptLines, null)
            { CoordinateSpace = coordinateSpace });
            return result;
        }

        result.Add(new RawViewObstacle(
            elementId, kind,
            BuildBoundingBox(convexPolygons[0], keptLines),
            keptLines.Count > 0 ? keptLines : null,
            convexPolygons[0])
        { CoordinateSpace = coordinateSpace });

        for (var i = 1; i < convexPolygons.Count; i++)
        {
            var polygon = convexPolygons[i];
            result.Add(new RawViewObstacle(
                elementId, kind, BuildBoundingBox(polygon, lines: null), BlockingLines: null, polygon)
            { CoordinateSpace = coordinateSpace });
        }

        return result;
    }

    /// <summary>
    /// Merging is transitive: if A touches B and B touches C, all three end up in one hull, even
    /// when A and C are far apart. Touching means some vertex of one part lies within the tolerance
    /// of some vertex of the other. Empty parts are ignored, and degenerate hulls are dropped from
    /// the result.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<RawPoint>> BuildClusteredFacePolygons(
        IReadOnlyList<IReadOnlyList<RawPoint>> faceParts,
        double mergeToleranceMm = FaceClusterToleranceMm)
    {
        var parts = new List<IReadOnlyList<RawPoint>>();
        var bounds = new List<(double MinX, double MinY, double MaxX, double MaxY)>();
        foreach (var part in faceParts)
        {
            if (part.Count == 0) continue;
            var minX = double.MaxValue; var minY = double.MaxValue;
            var maxX = double.MinValue; var maxY = double.MinValue;
            foreach (var point in part)
            {
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }

            parts.Add(part);
            bounds.Add((minX, minY, maxX, maxY));
        }

        var count = parts.Count;
        if (count == 0) return Array.Empty<IReadOnlyList<RawPoint>>();

        var parent = new int[count];
        // Find uses path halving, pointing each visited node at its grandparent so that trees stay
        // shallow over repeated lookups.
        int Find(int index)
        {
            while (parent[index] != index)
            {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }

            return index;
        }

        void Union(int a, int b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb) parent[ra] = rb;
        }

        for (var i = 0; i < count; i++) parent[i] = i;

        var tolSq = mergeToleranceMm * mergeToleranceMm;
        for (var a = 0; a < count; a++)
        {
            var boundA = bounds[a];
            for (var b = a + 1; b < count; b++)
            {
                var boundB = bounds[b];
                // If the two boxes, each grown by the tolerance, miss each other on either axis,
                // no vertex pair can be close enough, so the quadratic PartsTouch scan is skipped.
                // For example, with a tolerance of 1, a box ending at x=10 is never compared with
                // one starting at x=11.5.
                if (boundA.MaxX + mergeToleranceMm < boundB.MinX) continue;
                if (boundB.MaxX + mergeToleranceMm < boundA.MinX) continue;
                if (boundA.MaxY + mergeToleranceMm < boundB.MinY) continue;
                if (boundB.MaxY + mergeToleranceMm < boundA.MinY) continue;

                if (!PartsTouch(parts[a], parts[b], tolSq)) continue;
                Union(a, b);
            }
        }

        var groups = new Dictionary<int, List<RawPoint>>();
        for (var i = 0; i < count; i++)
        {
            var root = Find(i);
            if (!groups.TryGetValue(root, out var merged))
            {
                merged = new List<RawPoint>();
                groups[root] = merged;
            }

            merged.AddRange(parts[i]);
        }

        var polygons = new List<IReadOnlyList<RawPoint>>(groups.Count);
        foreach (var merged in groups.Values)
        {
            var hull = ComputeConvexHull(merged);
            if (hull.Count < 3 || Math.Abs(SignedArea(hull)) <= MinPolygonAreaMm2) continue;
            polygons.Add(hull);
        }

        return polygons;
    }

    /// <summary>
    /// Builds a monotone-chain hull. Points are sorted by X then Y, and points within 1e-4 of the
    /// previously kept point are dropped. A zero cross product also pops a point, so collinear
    /// points vanish and the ring comes out counter-clockwise without a repeated closing vertex.
    /// For example, the square (0,0),(1,0),(1,1),(0,1) plus the centre (0.5,0.5) yields
    /// (0,0),(1,0),(1,1),(0,1). Z is carried along but ignored.
    /// </summary>
    internal static IReadOnlyList<RawPoint> ComputeConvexHull(IReadOnlyList<RawPoint> points)
    {
        if (points.Count == 0) return Array.Empty<RawPoint>();

        var sorted = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        var unique = new List<RawPoint>(sorted.Count);
        foreach (var point in sorted)
        {
            if (unique.Count > 0)
            {
                var last = unique[unique.Count - 1];
                var dx = point.X - last.X;
                var dy = point.Y - last.Y;
                if (dx * dx + dy * dy <= 1e-8) continue;
            }

            unique.Add(point);
        }

        // Two or fewer distinct points cannot form a ring. They are returned as they are, and
        // callers reject them through their Count < 3 check.
        if (unique.Count <= 2) return unique;

        var lower = new List<RawPoint>();
        foreach (var point in unique)
        {
            while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], point) <= 0)
                lower.RemoveAt(lower.Count - 1);
            lower.Add(point);
        }

        var upper = new List<RawPoint>();
        for (var i = unique.Count - 1; i >= 0; i--)
        {
            var point = unique[i];
            while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], point) <= 0)
                upper.RemoveAt(upper.Count - 1);
            upper.Add(point);
        }

        // Each chain ends at the other chain's first point, so the last entry of both is removed
        // before they are joined.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Unlike the hull, the box spans all three axes. When neither argument contributes a point, it
    /// returns a zero-size box at the origin rather than one with infinite bounds.
    /// </summary>
    internal static RawBoundingBox BuildBoundingBox(
        IReadOnlyList<RawPoint>? polygon,
        IReadOnlyList<RawLineSegment>? lines)
    {
        var minX = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;

        static void Include(ref double minX, ref double minY, ref double minZ,
            ref double maxX, ref double maxY, ref double maxZ, RawPoint point)
        {
            if (point.X < minX) minX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.Z < minZ) minZ = point.Z;
            if (point.X > maxX) maxX = point.X;
            if (point.Y > maxY) maxY = point.Y;
            if (point.Z > maxZ) maxZ = point.Z;
        }

        if (polygon is not null)
        {
            foreach (var point in polygon)
                Include(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, point);
        }

        if (lines is not null)
        {
            foreach (var line in lines)
            {
                Include(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, line.Start);
                Include(ref minX, ref minY, ref minZ, ref maxX, ref maxY, ref maxZ, line.End);
            }
        }

        if (minX > maxX)
            return new RawBoundingBox(new RawPoint(0, 0, 0), new RawPoint(0, 0, 0));

        return new RawBoundingBox(new RawPoint(minX, minY, minZ), new RawPoint(maxX, maxY, maxZ));
    }

    /// <summary>
    /// Compares every vertex pair in the XY plane and returns on the first pair within the squared
    /// tolerance.
    /// </summary>
    private static bool PartsTouch(IReadOnlyList<RawPoint> a, IReadOnlyList<RawPoint> b, double tolSq)
    {
        for (var i = 0; i < a.Count; i++)
        {
            var pa = a[i];
            for (var j = 0; j < b.Count; j++)
            {
                var dx = pa.X - b[j].X;
                var dy = pa.Y - b[j].Y;
                if (dx * dx + dy * dy <= tolSq) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Z component of (a - o) × (b - o), which is positive when the path turns left
    /// (counter-clockwise) at a.
    /// </summary>
    private static double Cross(RawPoint o, RawPoint a, RawPoint b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Shoelace sum that wraps around to the first vertex. It is positive for counter-clockwise
    /// rings such as the hulls built here.
    /// </summary>
    private static double SignedArea(IReadOnlyList<RawPoint> ring)
    {
        double area = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var current = ring[i];
            var next = ring[(i + 1) % ring.Count];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area * 0.5;
    }
}
