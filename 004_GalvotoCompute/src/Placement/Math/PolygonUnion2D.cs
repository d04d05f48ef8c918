/*
 * Unions 2D polygons and slices or point-tests sets of rings, working on an integer grid scaled by
 * IntegerScale so that Clipper2 can use 64-bit coordinates. Union gives every polygon the same
 * winding, passes them to a per-thread reused Clipper64, and converts the result back to doubles.
 * Slice, AppendSlice and ContainsPoint accept any ring list. When given the PreparedRings wrapper
 * from PrepareRings or PrepareOwnedRings, they use its cached sorted edges and paths instead of
 * rebuilding them on each call.
 */
using Clipper2Lib;

namespace Galvoto.Compute.Placement.Math;

public static class PolygonUnion2D
{
    /// <summary>
    /// Coordinates are multiplied by this and rounded, so precision is 0.001 units; for example,
    /// 1.2345 becomes grid value 1235 and comes back as 1.235.
    /// </summary>
    public const double IntegerScale = 1000.0;
    /// <summary>
    /// The scratch objects are ThreadStatic, so each thread has its own engine, lists and path pool
    /// and reuses them across calls instead of allocating new ones.
    /// </summary>
    [ThreadStatic]
    private static Clipper64? UnionEngineScratch;
    [ThreadStatic]
    private static Paths64? UnionSubjectScratch;
    [ThreadStatic]
    private static List<Path64>? UnionPathPoolScratch;
    [ThreadStatic]
    private static Paths64? UnionSolutionScratch;

    public static IReadOnlyList<IReadOnlyList<Point2D>> Union(IReadOnlyList<IReadOnlyList<Point2D>> polygons)
    {
        var solution = UnionSubjectScratch ??= [];
        solution.Clear();
        foreach (var polygon in polygons)
        {
            if (polygon.Count < 3)
            {
                continue;
            }
            var pathPool = UnionPathPoolScratch ??= [];
            // The pool grows only when every pooled path is already in use in this call, which
            // keeps the pool index equal to the subject index.
            if (pathPool.Count == solution.Count)
            {
                pathPool.Add([]);
            }
            var path = pathPool[solution.Count];
            path.Clear();
            for (var i = 0; i < polygon.Count; i++)
            {
                path.Add(ToPoint64(polygon[i]));
            }
            // Every path is given positive signed area, so all subjects wind the same way and
            // overlaps merge under NonZero; a ring meant as a hole is filled rather than cut out.
            if (SignedArea(path) < 0)
            {
                path.Reverse();
            }
            solution.Add(path);
        }

        var engine = UnionEngineScratch ??= new Clipper64();
        var result = UnionSolutionScratch ??= [];
        engine.Clear();
        result.Clear();
        engine.AddSubject(solution);
        engine.Execute(ClipType.Union, FillRule.NonZero, result);
        engine.Clear();
        // The output goes into fresh arrays because result and its paths are scratch that the next
        // call on this thread overwrites.
        var output = new IReadOnlyList<Point2D>[result.Count];
        for (var resultIndex = 0; resultIndex < result.Count; resultIndex++)
        {
            var outputPath = result[resultIndex];
            var point = new Point2D[outputPath.Count];
            for (var i = 0; i < point.Length; i++)
            {
                point[i] = ToPoint2D(outputPath[i]);
            }
            output[resultIndex] = point;
        }
        return output;
    }

    /// <summary>
    /// With vertical true, the line is x = position and the spans are Y ranges; otherwise the line
    /// is y = position and the spans are X ranges. Crossings from all rings are sorted together and
    /// paired, so a 0..10 square holding a 4..6 square, sliced at x = 5, gives (0,4) and (6,10). An
    /// odd leftover crossing is dropped.
    /// </summary>
    public static IReadOnlyList<(double Start, double End)> Slice(
        IReadOnlyList<IReadOnlyList<Point2D>> rings,
        bool vertical,
        double position)
    {
        if (rings is PreparedRings prepared)
        {
            return prepared.Slice(vertical, position);
        }
        var crossings = new List<double>();
        foreach (var ring in rings)
        {
            AppendRingCrossings(ring, vertical, ToInteger(position), crossings);
        }

        crossings.Sort();
        var output = new List<(double, double)>(crossings.Count / 2);
        for (var i = 0; i + 1 < crossings.Count; i += 2)
        {
            output.Add((crossings[i], crossings[i + 1]));
        }

        return output;
    }

    /// <summary>
    /// Slices one ring on its own, ignoring other rings. The crossings buffer is cleared on entry,
    /// while destination is only appended to.
    /// </summary>
    internal static void AppendRingSlice(
        IReadOnlyList<Point2D> ring,
        bool vertical,
        double position,
        List<double> crossings,
        List<(double Start, double End)> destination)
    {
        crossings.Clear();
        AppendRingCrossings(ring, vertical, ToInteger(position), crossings);
        crossings.Sort();
        for (var i = 0; i + 1 < crossings.Count; i += 2)
        {
            destination.Add((crossings[i], crossings[i + 1]));
        }
    }

    /// <summary>
    /// An edge counts only when one end is at or below the sweep and the other end is above it.
    /// Under this half-open rule, a vertex lying on the line is counted once, and an edge lying
    /// along the line is never counted. It also keeps the divisor below from being zero.
    /// </summary>
    private static void AppendRingCrossings(IReadOnlyList<Point2D> ring, bool vertical, long sweepPosition, List<double> crossings)
    {
        for (var vertex = 0; vertex < ring.Count; vertex++)
        {
            var current = ToPoint64(ring[vertex]);
            var next = ToPoint64(ring[(vertex + 1) % ring.Count]);
            var currentAlong = vertical ? current.X : current.Y;
            var nextAlong = vertical ? next.X : next.Y;
            if ((currentAlong <= sweepPosition && nextAlong > sweepPosition) ||
                (nextAlong <= sweepPosition && currentAlong > sweepPosition))
            {
                var currentAcross = vertical ? current.Y : current.X;
                var nextAcross = vertical ? next.Y : next.X;
                // Alpha is the fraction along the edge at the sweep: an edge from (0,0) to
                // (10000,2000) in grid units, swept at x = 5000, gives alpha 0.5 and a crossing at
                // 1000 / 1000 = 1.0.
                var alpha = (double)(sweepPosition - currentAlong) / (nextAlong - currentAlong);
                crossings.Add((currentAcross + (alpha * (nextAcross - currentAcross))) / IntegerScale);
            }
        }
    }

    /// <summary>
    /// Prepared rings use the caller's crossings buffer; otherwise the buffer is ignored and
    /// Slice's list is copied in. In both cases destination only grows.
    /// </summary>
    internal static void AppendSlice(
        IReadOnlyList<IReadOnlyList<Point2D>> rings,
        bool vertical,
        double position,
        List<double> crossings,
        List<(double Start, double End)> destination)
    {
        if (rings is PreparedRings prepared)
        {
            prepared.AppendSlice(vertical, position, crossings, destination);
            return;
        }
        destination.AddRange(Slice(rings, vertical, position));
    }

    /// <summary>
    /// Input that is already prepared is returned as is; otherwise each ring is copied into an
    /// array, so later edits to the caller's lists do not reach the cached edges.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<Point2D>> PrepareRings(IReadOnlyList<IReadOnlyList<Point2D>> rings)
    {
        if (rings is PreparedRings)
        {
            return rings;
        }

        IReadOnlyList<IReadOnlyList<Point2D>> copy = new PreparedRings(
            rings.Select(static ring => ring.ToArray()).ToArray());
        return copy;
    }

    /// <summary>
    /// The arrays are kept without copying. Edges are built now, but Contains builds its paths
    /// later from these same arrays.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<Point2D>> PrepareOwnedRings(Point2D[][] rings)
    {
        return new PreparedRings(rings);
    }

    /// <summary>
    /// A point on any ring's boundary counts as inside at once. Otherwise, each ring that strictly
    /// contains the point flips the answer, so a point inside two nested rings is outside.
    /// </summary>
    public static bool ContainsPoint(IReadOnlyList<IReadOnlyList<Point2D>> rings, Point2D point)
    {
        if (rings is PreparedRings prepared)
        {
            return prepared.Contains(point);
        }
        var query = ToPoint64(point);
        var inside = false;
        foreach (var ring in rings)
        {
            var path = new Path64(ring.Count);
            foreach (var value in ring)
            {
                path.Add(ToPoint64(value));
            }

            var result = Clipper.PointInPolygon(query, path);
            if (result == PointInPolygonResult.IsOn)
            {
                return true;
            }

            if (result == PointInPolygonResult.IsInside)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static Point64 ToPoint64(Point2D point)
    {
        return new Point64(ToInteger(point.X), ToInteger(point.Y));
    }

    private static Point2D ToPoint2D(Point64 point)
    {
        return new Point2D(point.X / IntegerScale, point.Y / IntegerScale);
    }

    private static double SignedArea(IReadOnlyList<Point64> path)
    {
        double area = 0;
        for (var i = 0; i < path.Count; i++)
        {
            var left = path[i];
            var right = path[(i + 1) % path.Count];
            // Shoelace sum with products taken in double, so large scaled coordinates cannot
            // overflow long arithmetic.
            area += left.X * (double)right.Y - right.X * (double)left.Y;
        }
        return area / 2.0;
    }

    private static long ToInteger(double value)
    {
        // Finite values too large for long after scaling make the checked cast throw
        // OverflowException. Midpoints round away from zero, so a scaled 2.5 becomes 3 and -2.5
        // becomes -3.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "Polygon coordinates must be finite.");
        }
        return checked((long)System.Math.Round(value * IntegerScale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Read-only view over ring arrays that caches edges, each closing its ring from the last
    /// vertex back to the first. The edges are sorted on demand for each sweep axis, and Clipper
    /// paths are built on the first Contains call.
    /// </summary>
    private sealed class PreparedRings : IReadOnlyList<IReadOnlyList<Point2D>>
    {
        private readonly Point2D[][] _rings;
        private readonly record struct PreparedEdge(Point64 First, Point64 Second)
        {
            public long MinX => System.Math.Min(First.X, Second.X);
            public long MaxX => System.Math.Max(First.X, Second.X);
            public long MinY => System.Math.Min(First.Y, Second.Y);
            public long MaxY => System.Math.Max(First.Y, Second.Y);
        }
        /// <summary>
        /// Holds the unsorted edges until the first sort takes the array over; after that it is
        /// null.
        /// </summary>
        private PreparedEdge[]? _edges;
        private PreparedEdge[]? _edgesByMinX;
        private PreparedEdge[]? _edgesByMinY;
        private readonly int _edgeCount;
        private Path64[]? _paths;

        public PreparedRings(Point2D[][] rings)
        {
            _rings = rings;
            foreach (var ring in rings)
            {
                // The edge count equals the total vertex count because every ring is closed. A
                // one-vertex ring gives a zero-length edge, which never crosses a line.
                _edgeCount += ring.Length;
            }
            _edges = new PreparedEdge[_edgeCount];
            var write = 0;
            foreach (var ring in rings)
            {
                if (ring.Length == 0)
                {
                    continue;
                }
                var first = ToPoint64(ring[0]);
                var previous = first;
                for (var i = 0; i < ring.Length; i++)
                {
                    var next = i + 1 < ring.Length ? ToPoint64(ring[i + 1]) : first;
                    _edges[write++] = new PreparedEdge(previous, next);
                    previous = next;
                }
            }
        }

        /// <summary>
        /// The first request for an axis sorts either the unsorted array in place or a clone of the
        /// other axis's array, by minimum on that axis and then by maximum. Later requests for that
        /// axis return the cached array.
        /// </summary>
        private PreparedEdge[] EdgesAlong(bool vertical)
        {
            var sorted = vertical ? _edgesByMinX : _edgesByMinY;
            if (sorted is not null)
            {
                return sorted;
            }

            var source = _edges ?? (PreparedEdge[])(_edgesByMinX ?? _edgesByMinY)!.Clone();
            sorted = source;
            _edges = null;
            if (vertical)
            {
                Array.Sort(sorted, static (a, b) =>
                    a.MinX == b.MinX ? a.MaxX.CompareTo(b.MaxX) : a.MinX.CompareTo(b.MinX));
                _edgesByMinX = sorted;
            }
            else
            {
                Array.Sort(sorted, static (a, b) =>
                    a.MinY == b.MinY ? a.MaxY.CompareTo(b.MaxY) : a.MinY.CompareTo(b.MinY));
                _edgesByMinY = sorted;
            }
            return sorted;
        }

        public int Count => _rings.Length;
        public IReadOnlyList<Point2D> this[int index] => _rings[index];
        public IEnumerator<IReadOnlyList<Point2D>> GetEnumerator() => ((IEnumerable<IReadOnlyList<Point2D>>)_rings).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal IReadOnlyList<(double Start, double End)> Slice(bool vertical, double position)
        {
            var output = new List<(double, double)>();
            AppendSlice(vertical, position, [], output);
            return output;
        }

        internal void AppendSlice(
            bool vertical,
            double position,
            List<double> crossings,
            List<(double Start, double End)> destination)
        {
            var sweepPosition = ToInteger(position);
            crossings.Clear();
            var edges = EdgesAlong(vertical);
            // The search stops at the first edge whose minimum lies beyond the sweep, and the loop
            // skips edges whose maximum is at or before it. Every kept edge therefore has minimum
            // ≤ sweep < maximum, which is the same half-open rule as AppendRingCrossings, with a
            // nonzero span.
            var stop = UpperBoundByMinSweep(edges, sweepPosition, vertical);
            for (var index = 0; index < stop; index++)
            {
                var edge = edges[index];
                if ((vertical ? edge.MaxX : edge.MaxY) <= sweepPosition)
                {
                    continue;
                }

                var first = vertical ? edge.First.X : edge.First.Y;
                var second = vertical ? edge.Second.X : edge.Second.Y;
                var firstAcross = vertical ? edge.First.Y : edge.First.X;
                var secondAcross = vertical ? edge.Second.Y : edge.Second.X;
                var alpha = (double)(sweepPosition - first) / (second - first);
                crossings.Add((firstAcross + (alpha * (secondAcross - firstAcross))) / IntegerScale);
            }

            crossings.Sort();
            for (var i = 0; i + 1 < crossings.Count; i += 2)
            {
                destination.Add((crossings[i], crossings[i + 1]));
            }
        }

        internal bool Contains(Point2D point)
        {
            var query = ToPoint64(point);
            var inside = false;
            foreach (var path in _paths ??= BuildPaths())
            {
                var result = Clipper.PointInPolygon(query, path);
                if (result == PointInPolygonResult.IsOn)
                {
                    return true;
                }

                if (result == PointInPolygonResult.IsInside)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private Path64[] BuildPaths()
        {
            var paths = new Path64[_rings.Length];
            for (var ringIndex = 0; ringIndex < _rings.Length; ringIndex++)
            {
                var ring = _rings[ringIndex];
                var path = new Path64(ring.Length);
                foreach (var value in ring)
                {
                    path.Add(ToPoint64(value));
                }
                paths[ringIndex] = path;
            }
            return paths;
        }

        /// <summary>
        /// Returns how many leading edges have a sweep-axis minimum no greater than value; for
        /// minimums 0,0,5,10 and value 5, the result is 3. It needs the order that EdgesAlong
        /// provides.
        /// </summary>
        private static int UpperBoundByMinSweep(
            IReadOnlyList<PreparedEdge> edges,
            long value,
            bool vertical)
        {
            var low = 0;
            var high = edges.Count;
            while (low < high)
            {
                var middle = low + ((high - low) / 2);
                var minSweep = vertical ? edges[middle].MinX : edges[middle].MinY;
                if (minSweep <= value)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle;
                }
            }
            return low;
        }
    }
}
