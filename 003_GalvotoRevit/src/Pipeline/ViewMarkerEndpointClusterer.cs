/*
 * Splits 2D marker export primitives into small closed endpoint clusters and a retained remainder.
 * Build first asks SelectEndpointPrimitives for Edge, FaceEdge and FamilyHosted primitives that
 * fit within the span limit; a FamilyHosted one survives only if none of its segments is a bridge
 * in the graph of welded candidate points. Survivors whose segments come within the merge
 * tolerance are joined by a union-find over list indices, and each joined group becomes a convex
 * hull. Groups with a degenerate hull or an oversized combined extent fall back to the retained
 * list. The result carries the clusters together with the retained primitives and their counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Pipeline;

internal readonly record struct MarkerPoint2D(double X, double Y);

/// <summary>
/// Record equality compares Kind and Points using the list object's default equality; Except in
/// Build and the HashSet in SelectEndpointPrimitives both rely on it.
/// </summary>
internal sealed record MarkerExportPrimitive2D(
    MarkerExportPrimitiveKind Kind,
    IReadOnlyList<MarkerPoint2D> Points);

internal static class ViewMarkerEndpointClusterer
{
    public static MarkerEndpointClusteringResult Build(
        IReadOnlyList<MarkerExportPrimitive2D> primitives,
        double primitiveMergeTolerance,
        double maximumEndpointPrimitiveSpan)
    {
        if (primitives is null)
        {
            throw new ArgumentNullException(nameof(primitives));
        }

        // A zero tolerance is allowed: segments then merge only when they touch or cross within
        // the 1e-12 orientation epsilon, and points weld only when they coincide exactly.
        if (primitiveMergeTolerance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(primitiveMergeTolerance));
        }

        if (maximumEndpointPrimitiveSpan <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumEndpointPrimitiveSpan));
        }

        List<MarkerExportPrimitive2D> endpointPrimitives = SelectEndpointPrimitives(
            primitives,
            primitiveMergeTolerance,
            maximumEndpointPrimitiveSpan);
        // Every primitive not chosen as an endpoint primitive starts out retained.
        List<MarkerExportPrimitive2D> unrelatedPrimitives = primitives.Except(endpointPrimitives).ToList();

        int retainedPrimitiveCount = unrelatedPrimitives.Count;
        // Counts segments, not points: a four-point polyline adds 3, and a primitive with no
        // points adds 0 rather than -1.
        int retainedVertexCount = unrelatedPrimitives
            .Sum(primitive => Math.Max(0, primitive.Points.Count - 1));

        if (endpointPrimitives.Count == 0)
        {
            return new(
                Array.Empty<MarkerEndpointCluster2D>(),
                retainedPrimitiveCount,
                retainedVertexCount,
                unrelatedPrimitives);
        }

        // Union-find over endpoint indices, where every index starts as its own root.
        int[] parents = Enumerable.Range(0, endpointPrimitives.Count).ToArray();
        // Every pair is tested, so the joining is transitive: if A is near B and B is near C, all
        // three end up together even when A and C are far apart.
        for (int first = 0; first < endpointPrimitives.Count; first++)
        {
            for (int second = first + 1; second < endpointPrimitives.Count; second++)
            {
                if (MinimumPointDistance(endpointPrimitives[first], endpointPrimitives[second]) <= primitiveMergeTolerance)
                {
                    Union(parents, first, second);
                }
            }
        }

        // Keys are root indices; each group keeps endpoint-list order.
        Dictionary<int, List<MarkerExportPrimitive2D>> groups = new();
        for (int index = 0; index < endpointPrimitives.Count; index++)
        {
            int root = Find(parents, index);
            if (!groups.TryGetValue(root, out List<MarkerExportPrimitive2D>? group))
            {
                group = new List<MarkerExportPrimitive2D>();
                groups[root] = group;
            }

            group.Add(endpointPrimitives[index]);
        }

        List<MarkerEndpointCluster2D> clusters = new();
        foreach (List<MarkerExportPrimitive2D> group in groups.Values)
        {
            List<MarkerPoint2D> groupPoints = group
                .SelectMany(primitive => primitive.Points)
                .ToList();
            // A hull of fewer than three points means the group's points are collinear or collapse
            // to at most two positions, e.g. (0,0)-(1,0) and (1,0)-(2,0) give [(0,0),(2,0)]. The
            // span is rechecked on the whole group because each member passed it alone but their
            // union can be wider.
            List<MarkerPoint2D> hull = ComputeConvexHull(groupPoints);
            if (hull.Count < 3 || PointSpan(groupPoints) > maximumEndpointPrimitiveSpan)
            {
                retainedPrimitiveCount += group.Count;
                retainedVertexCount += group.Sum(primitive => Math.Max(0, primitive.Points.Count - 1));
                unrelatedPrimitives.AddRange(group);
                continue;
            }

            // Stores the counter-clockwise hull, the member count and the segment count, computed
            // the same way as the retained counts.
            clusters.Add(new MarkerEndpointCluster2D(
                hull,
                group.Count,
                group.Sum(primitive => Math.Max(0, primitive.Points.Count - 1))));
        }

        // Every hull here has at least three points, so Min never sees an empty sequence. Clusters
        // sort by leftmost hull X, with ties broken by lowest hull Y.
        return new(
            clusters
                .OrderBy(cluster => cluster.ConvexHull.Min(point => point.X))
                .ThenBy(cluster => cluster.ConvexHull.Min(point => point.Y))
                .ToList(),
            retainedPrimitiveCount,
            retainedVertexCount,
            unrelatedPrimitives);
    }

    private static List<MarkerExportPrimitive2D> SelectEndpointPrimitives(
        IReadOnlyList<MarkerExportPrimitive2D> primitives,
        double mergeTolerance,
        double maximumSpan)
    {
        // Count is tested first, so PointSpan never receives an empty list.
        List<MarkerExportPrimitive2D> candidates = primitives
            .Where(primitive => primitive.Points.Count >= 2
                && PointSpan(primitive.Points) <= maximumSpan
                && primitive.Kind is MarkerExportPrimitiveKind.Edge
                    or MarkerExportPrimitiveKind.FaceEdge
                    or MarkerExportPrimitiveKind.FamilyHosted)
            .ToList();

        // Edge-like primitives are always kept; other candidates are kept only
        // when none of their segments is a bridge in the candidate topology,
        // which rejects bridges/pendant arcs.
        HashSet<MarkerExportPrimitive2D> boundaryPrimitives = new(
            candidates.Where(primitive => primitive.Kind is MarkerExportPrimitiveKind.Edge
                or MarkerExportPrimitiveKind.FaceEdge));
        // Builds an undirected multigraph: each point welds to an existing vertex within
        // mergeTolerance, and each edge remembers the index of its owning candidate.
        List<MarkerPoint2D> vertices = new();
        List<(int From, int To, int Owner)> edges = new();
        for (int owner = 0; owner < candidates.Count; owner++)
        {
            IReadOnlyList<MarkerPoint2D> points = candidates[owner].Points;
            for (int index = 0; index < points.Count - 1; index++)
            {
                int from = MarkVertex(points[index]);
                int to = MarkVertex(points[index + 1]);
                // Segments that weld to a single vertex are dropped, so no self-loops appear. A
                // candidate whose segments all collapse has no edges and is kept only if it is
                // edge-like.
                if (from != to)
                {
                    edges.Add((from, to, owner));
                }
            }
        }

        // Returns the first vertex within tolerance, not the nearest. With tolerance 1 and
        // vertices (0,0) then (1.5,0), the point (0.8,0) welds to (0,0) even though (1.5,0) is
        // only 0.7 away.
        int MarkVertex(MarkerPoint2D point)
        {
            for (int index = 0; index < vertices.Count; index++)
            {
                double dx = vertices[index].X - point.X;
                double dy = vertices[index].Y - point.Y;
                if (Math.Sqrt((dx * dx) + (dy * dy)) <= mergeTolerance)
                {
                    return index;
                }
            }

            vertices.Add(point);
            return vertices.Count - 1;
        }

        // Incidence holds edge indices rather than neighbours, so parallel edges stay distinct.
        List<int>[] incident = Enumerable.Range(0, vertices.Count).Select(_ => new List<int>()).ToArray();
        for (int edgeIndex = 0; edgeIndex < edges.Count; edgeIndex++)
        {
            incident[edges[edgeIndex].From].Add(edgeIndex);
            incident[edges[edgeIndex].To].Add(edgeIndex);
        }

        // A value of -1 marks a vertex as unvisited. low records the earliest discovery time
        // reachable from a vertex's subtree using at most one non-tree edge.
        int[] enteredAt = Enumerable.Repeat(-1, vertices.Count).ToArray();
        int[] low = new int[vertices.Count];
        bool[] bridges = new bool[edges.Count];
        int clock = 0;

        // Skips only the exact edge it arrived by, so two parallel segments between the same
        // welded points form a cycle and neither counts as a bridge. Recursion depth equals the
        // length of the search path.
        void VisitFromParentEdge(int vertex, int parentEdge)
        {
            enteredAt[vertex] = low[vertex] = clock++;
            foreach (int edgeIndex in incident[vertex])
            {
                if (edgeIndex == parentEdge)
                {
                    continue;
                }

                (int from, int to, _) = edges[edgeIndex];
                int neighbor = from == vertex ? to : from;
                if (enteredAt[neighbor] < 0)
                {
                    VisitFromParentEdge(neighbor, edgeIndex);
                    low[vertex] = Math.Min(low[vertex], low[neighbor]);
                    // For a path A-B, low[B]=1 > enteredAt[A]=0, so A-B is a bridge. In a triangle
                    // A-B-C, the edge from C back to A gives low 0, so none of the three edges is
                    // a bridge.
                    bridges[edgeIndex] = low[neighbor] > enteredAt[vertex];
                }
                else
                {
                    // An already-visited neighbour is either an ancestor, which can lower low, or
                    // a finished descendant, whose larger entry time has no effect.
                    low[vertex] = Math.Min(low[vertex], enteredAt[neighbor]);
                }
            }
        }

        // Starts a search in each component so every edge gets classified.
        for (int index = 0; index < vertices.Count; index++)
        {
            if (enteredAt[index] < 0)
            {
                VisitFromParentEdge(index, -1);
            }
        }

        // Candidates that own no edges never appear in these groups.
        foreach (var group in edges
            .Select((edge, index) => (edge, index))
            .GroupBy(item => item.edge.Owner))
        {
            if (group.All(item => !bridges[item.index]))
            {
                boundaryPrimitives.Add(candidates[group.Key]);
            }
        }

        // Keeps the candidates' original order.
        return candidates.Where(boundaryPrimitives.Contains).ToList();
    }

    /// <summary>
    /// Returns the larger of the bounding box's width and height; for (0,0) and (3,1) that is 3.
    /// Min throws on an empty list.
    /// </summary>
    private static double PointSpan(IReadOnlyList<MarkerPoint2D> points)
    {
        double minX = points.Min(point => point.X);
        double minY = points.Min(point => point.Y);
        double maxX = points.Max(point => point.X);
        double maxY = points.Max(point => point.Y);
        return Math.Max(maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Closest approach between two polylines over all segment pairs. Returns infinity if either
    /// has fewer than two points, so such a primitive never falls within tolerance.
    /// </summary>
    private static double MinimumPointDistance(
        MarkerExportPrimitive2D first,
        MarkerExportPrimitive2D second)
    {
        double minimum = double.PositiveInfinity;
        for (int firstIndex = 0; firstIndex < first.Points.Count - 1; firstIndex++)
        {
            MarkerPoint2D firstStart = first.Points[firstIndex];
            MarkerPoint2D firstEnd = first.Points[firstIndex + 1];
            for (int secondIndex = 0; secondIndex < second.Points.Count - 1; secondIndex++)
            {
                MarkerPoint2D secondStart = second.Points[secondIndex];
                MarkerPoint2D secondEnd = second.Points[secondIndex + 1];
                minimum = Math.Min(
                    minimum,
                    SegmentDistance(firstStart, firstEnd, secondStart, secondEnd));
            }
        }

        return minimum;
    }

    /// <summary>
    /// For two segments that do not cross, the closest pair of points always includes an endpoint,
    /// so four point-to-segment distances are enough.
    /// </summary>
    private static double SegmentDistance(
        MarkerPoint2D firstStart,
        MarkerPoint2D firstEnd,
        MarkerPoint2D secondStart,
        MarkerPoint2D secondEnd)
    {
        if (SegmentsIntersect(firstStart, firstEnd, secondStart, secondEnd))
        {
            return 0;
        }

        return Math.Min(
            Math.Min(
                PointToSegmentDistance(firstStart, secondStart, secondEnd),
                PointToSegmentDistance(firstEnd, secondStart, secondEnd)),
            Math.Min(
                PointToSegmentDistance(secondStart, firstStart, firstEnd),
                PointToSegmentDistance(secondEnd, firstStart, firstEnd)));
    }

    /// <summary>
    /// Reports a proper crossing when each segment's endpoints lie strictly on opposite sides of
    /// the other. Otherwise it checks for touching: an endpoint with near-zero orientation that
    /// lies inside the other segment's bounding box. The epsilon is absolute and does not scale
    /// with coordinate size.
    /// </summary>
    private static bool SegmentsIntersect(
        MarkerPoint2D a,
        MarkerPoint2D b,
        MarkerPoint2D c,
        MarkerPoint2D d)
    {
        double ab1 = Cross(a, b, c);
        double ab2 = Cross(a, b, d);
        double cd1 = Cross(c, d, a);
        double cd2 = Cross(c, d, b);
        const double epsilon = 1e-12;

        if (((ab1 > epsilon && ab2 < -epsilon) || (ab1 < -epsilon && ab2 > epsilon))
            && ((cd1 > epsilon && cd2 < -epsilon) || (cd1 < -epsilon && cd2 > epsilon)))
        {
            return true;
        }

        return (Math.Abs(ab1) <= epsilon && IsWithinSegmentBounds(c, a, b, epsilon))
            || (Math.Abs(ab2) <= epsilon && IsWithinSegmentBounds(d, a, b, epsilon))
            || (Math.Abs(cd1) <= epsilon && IsWithinSegmentBounds(a, c, d, epsilon))
            || (Math.Abs(cd2) <= epsilon && IsWithinSegmentBounds(b, c, d, epsilon));
    }

    private static bool IsWithinSegmentBounds(
        MarkerPoint2D point,
        MarkerPoint2D segmentStart,
        MarkerPoint2D segmentEnd,
        double epsilon)
    {
        return point.X >= Math.Min(segmentStart.X, segmentEnd.X) - epsilon
            && point.X <= Math.Max(segmentStart.X, segmentEnd.X) + epsilon
            && point.Y >= Math.Min(segmentStart.Y, segmentEnd.Y) - epsilon
            && point.Y <= Math.Max(segmentStart.Y, segmentEnd.Y) + epsilon;
    }

    private static double PointToSegmentDistance(
        MarkerPoint2D point,
        MarkerPoint2D segmentStart,
        MarkerPoint2D segmentEnd)
    {
        double dx = segmentEnd.X - segmentStart.X;
        double dy = segmentEnd.Y - segmentStart.Y;
        double lengthSquared = (dx * dx) + (dy * dy);
        // A segment of near-zero length is treated as a single point.
        if (lengthSquared <= 1e-18)
        {
            double px = point.X - segmentStart.X;
            double py = point.Y - segmentStart.Y;
            return Math.Sqrt((px * px) + (py * py));
        }

        double projection = (((point.X - segmentStart.X) * dx) + ((point.Y - segmentStart.Y) * dy))
            / lengthSquared;
        // Clamps the projection to the segment. For the point (2,1) and the segment (0,0)-(1,0),
        // the projection 2 becomes 1, the closest point is (1,0), and the distance is √2.
        projection = Math.Max(0, Math.Min(1, projection));
        double closestX = segmentStart.X + (projection * dx);
        double closestY = segmentStart.Y + (projection * dy);
        double differenceX = point.X - closestX;
        double differenceY = point.Y - closestY;
        return Math.Sqrt((differenceX * differenceX) + (differenceY * differenceY));
    }

    /// <summary>
    /// Path halving: each step points a node at its grandparent, which shortens later lookups.
    /// </summary>
    private static int Find(int[] parents, int index)
    {
        while (parents[index] != index)
        {
            parents[index] = parents[parents[index]];
            index = parents[index];
        }

        return index;
    }

    /// <summary>
    /// Attaches the second root under the first, with no rank or size balancing.
    /// </summary>
    private static void Union(int[] parents, int first, int second)
    {
        int firstRoot = Find(parents, first);
        int secondRoot = Find(parents, second);
        if (firstRoot != secondRoot)
        {
            parents[secondRoot] = firstRoot;
        }
    }

    /// <summary>
    /// Monotone-chain hull. Points that round to the same six-decimal coordinates are merged,
    /// keeping the first one seen.
    /// </summary>
    private static List<MarkerPoint2D> ComputeConvexHull(IReadOnlyList<MarkerPoint2D> points)
    {
        List<MarkerPoint2D> sorted = points
            .GroupBy(point => (Math.Round(point.X, 6), Math.Round(point.Y, 6)))
            .Select(group => group.First())
            .OrderBy(point => point.X)
            .ThenBy(point => point.Y)
            .ToList();
        if (sorted.Count <= 2)
        {
            return sorted;
        }

        List<MarkerPoint2D> lower = new();
        foreach (MarkerPoint2D point in sorted)
        {
            // Pops on zero as well as on clockwise turns, so collinear points are dropped and only
            // corners remain, in counter-clockwise order.
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], point) <= 0)
            {
                lower.RemoveAt(lower.Count - 1);
            }

            lower.Add(point);
        }

        List<MarkerPoint2D> upper = new();
        for (int index = sorted.Count - 1; index >= 0; index--)
        {
            MarkerPoint2D point = sorted[index];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], point) <= 0)
            {
                upper.RemoveAt(upper.Count - 1);
            }

            upper.Add(point);
        }

        // The last point of each chain is the first point of the other, so both are removed before
        // joining to avoid duplicates.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Positive when a→b→c turns counter-clockwise. (b−a)×(c−b) equals (b−a)×(c−a), so the sign
    /// gives c's side of the line a→b.
    /// </summary>
    private static double Cross(MarkerPoint2D a, MarkerPoint2D b, MarkerPoint2D c)
    {
        return ((b.X - a.X) * (c.Y - b.Y)) - ((b.Y - a.Y) * (c.X - b.X));
    }
}
