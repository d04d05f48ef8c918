using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Post-pass that caps open boundaries left behind in a tessellated triangle mesh.
/// Operates purely on the triangle list.
///   1. Welds coincident vertices on a grid of <see cref="WeldGridMm"/>.
///   2. Finds boundary edges — an undirected edge used by exactly one triangle.
///   3. If every boundary edge chains into closed loops, fans each loop into new triangles
///      around a fresh centroid vertex.
///   4. Leaves the mesh untouched if a triangle is malformed, an edge is shared by more than two
///      triangles, or any boundary edge isn't part of a closed loop — clean passthrough instead
///      of guessing.
/// </summary>
public static class OpenMeshBoundaryCapper
{
    // Vertex weld grid size in mm.
    private const double WeldGridMm = 0.001;

    /// <summary>
    /// Passthrough paths return the input instance itself, without welding or sliver removal. Only
    /// a capped result is a new list, with each vertex replaced by the first point welded to its
    /// key.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Point3D>> CapOpenBoundaries(
        IReadOnlyList<IReadOnlyList<Point3D>> triangles)
    {
        if (triangles == null)
        {
            throw new ArgumentNullException(nameof(triangles));
        }

        var pointsByKey = new Dictionary<VertexKey, Point3D>();
        var weldedTriangles = new List<(VertexKey A, VertexKey B, VertexKey C)>(triangles.Count);

        foreach (var triangle in triangles)
        {
            if (triangle == null || triangle.Count != 3)
            {
                // One malformed triangle aborts the whole pass, not just that triangle.
                return triangles;
            }

            var a = Weld(triangle[0], pointsByKey);
            var b = Weld(triangle[1], pointsByKey);
            var c = Weld(triangle[2], pointsByKey);

            // Drop degenerate slivers made by the weld itself.
            if (a == b || b == c || c == a)
            {
                // Dropped slivers contribute no edges, so removing one can change which edges
                // count as open.
                continue;
            }

            weldedTriangles.Add((a, b, c));
        }

        var edgeUses = new Dictionary<EdgeKey, int>();
        foreach (var (a, b, c) in weldedTriangles)
        {
            Count(edgeUses, EdgeKey.From(a, b));
            Count(edgeUses, EdgeKey.From(b, c));
            Count(edgeUses, EdgeKey.From(c, a));
        }

        if (edgeUses.Values.Any(uses => uses > 2))
        {
            // Non-manifold: an edge shared by 3+ triangles can't be repaired safely here — passthrough.
            return triangles;
        }

        var openEdges = edgeUses
            .Where(pair => pair.Value == 1)
            .Select(pair => pair.Key)
            .ToList();

        // Fully closed (manifold) already — clean passthrough.
        if (openEdges.Count == 0)
        {
            return triangles;
        }

        if (!TryChainLoops(openEdges, out var loops))
        {
            // Non-manifold or otherwise unchainable boundary — passthrough rather than guess.
            return triangles;
        }

        // Each loop vertex has exactly two boundary neighbours, so a loop has as many edges as
        // vertices and its fan adds one triangle per edge.
        var output = new List<IReadOnlyList<Point3D>>(weldedTriangles.Count + openEdges.Count);
        foreach (var (a, b, c) in weldedTriangles)
        {
            output.Add([pointsByKey[a], pointsByKey[b], pointsByKey[c]]);
        }

        foreach (var loop in loops)
        {
            AddFan(loop, pointsByKey, output);
        }

        return output;
    }

    // Walks boundary edges starting from a vertex until the loop returns to its start. Returns false
    // if any vertex doesn't have exactly 2 boundary neighbours, a vertex is revisited, or a loop has
    // fewer than 3 vertices, so the caller can pass the mesh through unchanged.
    private static bool TryChainLoops(
        List<EdgeKey> openEdges,
        out List<List<VertexKey>> loops)
    {
        loops = new List<List<VertexKey>>();
        var neighbours = new Dictionary<VertexKey, List<VertexKey>>();

        foreach (var edge in openEdges)
        {
            AddNeighbour(neighbours, edge.A, edge.B);
            AddNeighbour(neighbours, edge.B, edge.A);
        }

        // A vertex where two holes touch has four boundary neighbours and fails here.
        if (neighbours.Values.Any(list => list.Count != 2))
        {
            return false;
        }

        var visited = new HashSet<VertexKey>();
        foreach (var start in neighbours.Keys)
        {
            if (!visited.Add(start))
            {
                continue;
            }

            var loop = new List<VertexKey> { start };
            var previous = start;
            // The walk starts toward an arbitrary neighbour. Cap winding follows this order and
            // isn't matched to the surrounding triangles.
            var current = neighbours[start][0];
            while (current != start)
            {
                if (!visited.Add(current))
                {
                    return false;
                }

                loop.Add(current);
                var next = neighbours[current];
                // Exactly two neighbours are guaranteed above, so this always takes the one not
                // just come from.
                var forward = next[0] == previous ? next[1] : next[0];
                previous = current;
                current = forward;
            }

            if (loop.Count < 3)
            {
                return false;
            }

            loops.Add(loop);
        }

        return true;
    }

    private static void AddFan(
        List<VertexKey> loop,
        Dictionary<VertexKey, Point3D> pointsByKey,
        List<IReadOnlyList<Point3D>> output)
    {
        // A three-vertex hole is filled with one triangle and no new vertex.
        if (loop.Count == 3)
        {
            output.Add([pointsByKey[loop[0]], pointsByKey[loop[1]], pointsByKey[loop[2]]]);
            return;
        }

        // Centroid of the boundary loop as the cap's center vertex.
        var sum = new Point3D(0d, 0d, 0d);
        foreach (var key in loop)
        {
            var p = pointsByKey[key];
            sum = new Point3D(sum.X + p.X, sum.Y + p.Y, sum.Z + p.Z);
        }

        // For a 10 mm square loop at z=0 from (0,0), the center is (5,5,0), giving four triangles.
        var center = new Point3D(sum.X / loop.Count, sum.Y / loop.Count, sum.Z / loop.Count);

        for (var i = 0; i < loop.Count; i++)
        {
            output.Add([center, pointsByKey[loop[i]], pointsByKey[loop[(i + 1) % loop.Count]]]);
        }
    }

    private static VertexKey Weld(Point3D point, Dictionary<VertexKey, Point3D> pointsByKey)
    {
        // On the 0.001 mm grid, x = 1.0004 gives 1000 and x = 1.0006 gives 1001, so two points
        // closer than the grid can still split across a cell boundary.
        var key = new VertexKey(
            (long)System.Math.Round(point.X / WeldGridMm),
            (long)System.Math.Round(point.Y / WeldGridMm),
            (long)System.Math.Round(point.Z / WeldGridMm));

        // First point seen for a key wins; later in-tolerance duplicates lose.
        if (!pointsByKey.ContainsKey(key))
        {
            pointsByKey[key] = point;
        }

        return key;
    }

    private static void Count(Dictionary<EdgeKey, int> edgeUses, EdgeKey edge)
    {
        edgeUses[edge] = edgeUses.TryGetValue(edge, out var existing) ? existing + 1 : 1;
    }

    private static void AddNeighbour(Dictionary<VertexKey, List<VertexKey>> neighbours, VertexKey from, VertexKey to)
    {
        if (!neighbours.TryGetValue(from, out var list))
        {
            list = new List<VertexKey>();
            neighbours[from] = list;
        }

        list.Add(to);
    }

    private readonly record struct VertexKey(long X, long Y, long Z) : IComparable<VertexKey>
    {
        public int CompareTo(VertexKey other)
        {
            var c = X.CompareTo(other.X);
            if (c != 0)
            {
                return c;
            }

            c = Y.CompareTo(other.Y);
            return c != 0 ? c : Z.CompareTo(other.Z);
        }
    }

    private readonly record struct EdgeKey(VertexKey A, VertexKey B)
    {
        public static EdgeKey From(VertexKey first, VertexKey second)
        {
            // Ordering the pair makes (a,b) and (b,a) the same key, so edge counts are undirected.
            return first.CompareTo(second) <= 0
                ? new EdgeKey(first, second)
                : new EdgeKey(second, first);
        }
    }
}
