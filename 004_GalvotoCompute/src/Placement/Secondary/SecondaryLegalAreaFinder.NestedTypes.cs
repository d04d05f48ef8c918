/*
 * Provides the nested helper types the secondary legal-area search uses to sweep host geometry and
 * to test points against the original host polygons. SourceCrossingCache works out, once per
 * source, which other sources have overlapping bounding boxes, and once per source pair and axis,
 * the sorted distinct coordinates where their edges cross. SweepCrossingQueue uses that cache
 * while the sweep runs: Apply updates the active set and records newly overlapping pairs, and
 * TakeSlab then queues their crossings and pops those lying before the slab's far side in sweep
 * order. HostOriginalPolygonIndex buckets host polygons into a uniform grid so Contains only tests
 * the polygons registered in the point's cell.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

using Math = System.Math;

public static partial class SecondaryLegalAreaFinder
{
    private sealed partial class SearchSink
    {
        /// <summary>
        /// The counter rises even when Events is null, so counts stay correct when the sink is not
        /// keeping the items.
        /// </summary>
        public void AddEvent(SecondarySweepEvent sweepEvent)
        {
            Events?.Add(sweepEvent);
            EventCount++;
        }

        /// <summary>
        /// Same pattern as AddEvent: the list is optional and SlabCount always counts.
        /// </summary>
        public void AddSlab(SecondarySweepSlab slab)
        {
            Slabs?.Add(slab);
            SlabCount++;
        }

        /// <summary>
        /// Same pattern as AddEvent: the list is optional and AreaCount always counts.
        /// </summary>
        public void AddArea(SecondaryLegalArea area)
        {
            LegalAreas?.Add(area);
            AreaCount++;
        }
    }

    /// <summary>
    /// Lazily caches each source's neighbours, and each pair's crossing coordinates and ordered
    /// edges per sweep axis, so repeated sweeps over the same sources only compute them once.
    /// </summary>
    private sealed class SourceCrossingCache
    {
        private readonly IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> _sources;
        private readonly (double MinX, double MinY, double MaxX, double MaxY)[] _bounds;
        private readonly int[][] _neighbours;
        /// <summary>
        /// Two caches, one per sweep axis, picked by AxisIndex; keys come from PairKey.
        /// </summary>
        private readonly Dictionary<long, double[]>[] _pairCrossings;
        /// <summary>
        /// Indexed by axis and then by source; each entry is filled on first use by
        /// GetOrderedEdges.
        /// </summary>
        private readonly IndexedEdge[][][] _orderedEdges;

        public SourceCrossingCache(IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sources)
        {
            _sources = sources;
            _bounds = sources.Select(SourceBounds).ToArray();
            _neighbours = new int[sources.Count][];
            _pairCrossings =
            [
                new Dictionary<long, double[]>(),
                new Dictionary<long, double[]>(),
            ];
            _orderedEdges =
            [
                new IndexedEdge[sources.Count][],
                new IndexedEdge[sources.Count][],
            ];
        }

        /// <summary>
        /// Unique for 0 &lt;= low, high &lt; source count, e.g. 5 sources with pair (2, 4) gives
        /// 2*5+4 = 14. Callers pass the smaller index first, so (2, 4) and (4, 2) do not share an
        /// entry.
        /// </summary>
        public long PairKey(int low, int high) => (long)low * _sources.Count + high;

        /// <summary>
        /// A neighbour is any other source whose bounding box overlaps this one within Tol. The
        /// scan is linear over all sources and its result is stored for reuse.
        /// </summary>
        public int[] GetNeighbours(int source)
        {
            var cached = _neighbours[source];
            if (cached != null)
                return cached;

            var neighbours = new List<int>();
            for (var candidate = 0; candidate < _bounds.Length; candidate++)
            {
                if (candidate == source)
                    continue;

                // The pair is ordered so the overlap test gets the same arguments whichever source
                // is asked about.
                var low = Math.Min(source, candidate);
                var high = Math.Max(source, candidate);
                if (!BoundsOverlap(_bounds[low], _bounds[high], Tol))
                    continue;

                neighbours.Add(candidate);
            }

            return _neighbours[source] = neighbours.ToArray();
        }

        /// <summary>
        /// Returns the sorted, distinct crossing coordinates along the given axis between the edges
        /// of source low and source high. The result is cached per axis and pair, so later callers
        /// share the same array.
        /// </summary>
        public double[] Resolve(int low, int high, bool outwardAlongT)
        {
            var cache = _pairCrossings[AxisIndex(outwardAlongT)];
            var key = PairKey(low, high);
            if (cache.TryGetValue(key, out var crossings))
                return crossings;

            // The shared scratch list is cleared before use. Its contents are only valid until
            // DistinctSortedCrossings copies them into the cached array.
            var values = CrossingValuesScratch ??= [];
            values.Clear();
            // The infinite bounds collect crossings along the whole axis, so one cached result
            // serves every slab.
            CollectEdgePairCrossings(
                GetPreparedSourceEdges(_sources[low]),
                GetOrderedEdges(high, outwardAlongT),
                outwardAlongT,
                double.NegativeInfinity,
                double.PositiveInfinity,
                values);
            return cache[key] = DistinctSortedCrossings(values);
        }

        /// <summary>
        /// The edges of a source are sorted once per axis and kept for every later pair that
        /// includes this source as the high member.
        /// </summary>
        private IndexedEdge[] GetOrderedEdges(int source, bool outwardAlongT)
        {
            var cache = _orderedEdges[AxisIndex(outwardAlongT)];
            return cache[source] ??= OrderByCrossBounds(
                GetPreparedSourceEdges(_sources[source]),
                outwardAlongT);
        }

        private static int AxisIndex(bool outwardAlongT) => outwardAlongT ? 0 : 1;

        /// <summary>
        /// Bounds span every point of every ring. A source with no points keeps infinite inverted
        /// bounds.
        /// </summary>
        private static (double MinX, double MinY, double MaxX, double MaxY) SourceBounds(
            IReadOnlyList<IReadOnlyList<Point2D>> rings)
        {
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var point in rings.SelectMany(ring => ring))
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }

            return (minX, minY, maxX, maxY);
        }
    }

    /// <summary>
    /// Feeds crossing events to the sweep in outward order. Pair crossings are added only once both
    /// sources have been active together, and boundary crossings are added when their region
    /// starts.
    /// </summary>
    private sealed class SweepCrossingQueue
    {
        private readonly SourceCrossingCache _cache;
        private readonly IReadOnlyDictionary<int, IReadOnlyList<double>> _regionCrossings;
        private readonly bool _outwardAlongT;
        /// <summary>
        /// Sign of the sweep direction. It is multiplied into the priority so the queue always pops
        /// the next crossing along the sweep.
        /// </summary>
        private readonly int _outwardSign;
        private readonly PriorityQueue<SweepCrossing, double> _ahead = new();
        /// <summary>
        /// Pairs recorded since the last TakeSlab whose crossings have not been queued yet.
        /// </summary>
        private readonly List<(int Low, int High)> _joinedPairs = [];
        /// <summary>
        /// Pair keys whose crossings are already queued. This stops a pair that becomes active
        /// again from being queued twice.
        /// </summary>
        private readonly HashSet<long> _queuedPairs = [];
        /// <summary>
        /// A reused result buffer. The list returned by TakeSlab is overwritten by the next call.
        /// </summary>
        private readonly List<SweepCrossing> _taken = [];

        public SweepCrossingQueue(
            SourceCrossingCache cache,
            IReadOnlyDictionary<int, IReadOnlyList<double>> regionCrossings,
            bool outwardAlongT,
            int outwardSign)
        {
            _cache = cache;
            _regionCrossings = regionCrossings;
            _outwardAlongT = outwardAlongT;
            _outwardSign = outwardSign;
        }

        /// <summary>
        /// Only a PolygonStart with a source index adds work. It pairs the new source with each
        /// overlapping neighbour that is already active, and queues the region-boundary coordinates
        /// for that source.
        /// </summary>
        public void Apply(SecondarySweepEvent sweepEvent, SortedSet<int> active)
        {
            ApplyEvent(sweepEvent, active);
            if (sweepEvent.Kind != SecondarySweepEventKind.PolygonStart ||
                sweepEvent.SourceIndex is not { } sourceIndex)
                return;

            foreach (var other in _cache.GetNeighbours(sourceIndex))
            {
                // Neighbours not active now are left out; they are paired later, when their own
                // start event finds this source active.
                if (!active.Contains(other))
                    continue;
                _joinedPairs.Add((Math.Min(sourceIndex, other), Math.Max(sourceIndex, other)));
            }

            if (_regionCrossings.TryGetValue(sourceIndex, out var boundaries))
            {
                foreach (var coord in boundaries)
                {
                    Enqueue(new SweepCrossing(
                        coord,
                        sourceIndex,
                        SweepCrossing.RegionBoundary));
                }
            }
        }

        /// <summary>
        /// Queues the crossings of recorded pairs that are still active, then removes every queued
        /// crossing before the slab's far side. Each removed crossing is either returned or
        /// dropped. Example with outwardSign +1 and slab 2 to 5: queued coords 1, 3 and 5 give back
        /// 1 and 3, and 5 stays queued because 5 &gt;= 5 - Tol.
        /// </summary>
        public List<SweepCrossing> TakeSlab(
            double outwardNear, double outwardFar, SortedSet<int> active, SearchTimingAccumulator timing)
        {
            var started = timing == null ? 0L : Stopwatch.GetTimestamp();
            foreach (var (low, high) in _joinedPairs)
            {
                // A pair that ended before this slab is skipped. Once its key is in _queuedPairs
                // it is never resolved again.
                if (!active.Contains(low) || !active.Contains(high) ||
                    !_queuedPairs.Add(_cache.PairKey(low, high)))
                    continue;

                foreach (var coord in _cache.Resolve(low, high, _outwardAlongT))
                    Enqueue(new SweepCrossing(coord, low, high));
            }

            // All recorded pairs are consumed here, whether they were queued or skipped.
            _joinedPairs.Clear();
            var lower = Math.Min(outwardNear, outwardFar);
            var upper = Math.Max(outwardNear, outwardFar);
            var taken = _taken;
            taken.Clear();
            while (_ahead.Count > 0)
            {
                var crossing = _ahead.Peek();
                // The far side depends on direction. With a positive sign the sweep moves up, so
                // the far side is upper; with a negative sign it moves down, so it is lower.
                // Crossings within Tol of that side wait for the next slab.
                var beyond = _outwardSign > 0
                    ? crossing.Coord >= upper - Tol
                    : crossing.Coord <= lower + Tol;
                if (beyond)
                    break;
                _ahead.Dequeue();
                // A crossing whose source has gone inactive is dequeued and dropped, not kept for
                // later.
                if (!active.Contains(crossing.Low))
                    continue;
                if (crossing.High != SweepCrossing.RegionBoundary && !active.Contains(crossing.High))
                    continue;
                taken.Add(crossing);
            }

            if (timing != null)
                timing.ActiveCrossingTicks += Stopwatch.GetTimestamp() - started;
            return taken;
        }

        /// <summary>
        /// Example with outwardSign -1: coords 5, 3 and 1 get priorities -5, -3 and -1, so 5 comes
        /// out first.
        /// </summary>
        private void Enqueue(SweepCrossing crossing) => _ahead.Enqueue(
            crossing,
            _outwardSign * crossing.Coord);
    }

    /// <summary>
    /// A crossing at Coord between sources Low and High. When High is RegionBoundary, it is instead
    /// a region boundary of source Low.
    /// </summary>
    private readonly record struct SweepCrossing(double Coord, int Low, int High)
    {
        public const int RegionBoundary = -1;

        /// <summary>
        /// Orders crossings within one bucket: pair crossings come before region boundaries, then
        /// by Low, then High, then Coord. Equal crossings return false both ways.
        /// </summary>
        public bool PrecedesInBucket(SweepCrossing other)
        {
            var boundary = High == RegionBoundary;
            var otherBoundary = other.High == RegionBoundary;
            // Exactly one of the two is a boundary. This crossing comes first only when the other
            // one is the boundary.
            if (boundary != otherBoundary)
                return otherBoundary;
            if (Low != other.Low)
                return Low < other.Low;
            if (High != other.High)
                return High < other.High;
            return Coord < other.Coord;
        }
    }

    /// <summary>
    /// A host polygon with its bounding box and convexity computed once, so the many containment
    /// tests reuse them.
    /// </summary>
    private sealed class HostOriginalPolygon
    {
        public HostOriginalPolygon(IReadOnlyList<Point2D> points)
        {
            Points = points;
            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            for (var index = 0; index < points.Count; index++)
            {
                minX = Math.Min(minX, points[index].X);
                minY = Math.Min(minY, points[index].Y);
                maxX = Math.Max(maxX, points[index].X);
                maxY = Math.Max(maxY, points[index].Y);
            }

            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            IsConvex = IsConvexPolygon(points);
        }

        public IReadOnlyList<Point2D> Points { get; }

        public double MinX { get; }

        public double MinY { get; }

        public double MaxX { get; }

        public double MaxY { get; }

        public bool IsConvex { get; }
    }

    /// <summary>
    /// A uniform grid over the host polygons, stored in compressed form. The polygon indices for
    /// cell c are _cellPolygons[_cellStarts[c].._cellStarts[c+1]).
    /// </summary>
    private sealed class HostOriginalPolygonIndex
    {
        private readonly HostOriginalPolygon[] _polygons;
        private readonly double _minX;
        private readonly double _minY;
        private readonly double _maxX;
        private readonly double _maxY;
        private readonly double _cellSize;
        private readonly int _columns;
        private readonly int _rows;
        private readonly int[] _cellStarts;
        private readonly int[] _cellPolygons;
        /// <summary>
        /// Per-thread scratch for the fill cursors. It is reused while large enough, so building an
        /// index on one thread does not allocate each time.
        /// </summary>
        [ThreadStatic]
        private static int[] FillCursorScratch;

        /// <summary>
        /// When buffers is given, the two grid arrays are the buffers' own arrays. The index is
        /// therefore only valid until those buffers are used to build another index.
        /// </summary>
        public HostOriginalPolygonIndex(
            IReadOnlyList<HostOriginalPolygon> polygons,
            SecondarySearchBuffers buffers = null)
        {
            _polygons = [.. polygons];
            // With no polygons the index has one empty cell and inverted bounds, so Contains
            // returns false at its first check.
            if (_polygons.Length == 0)
            {
                _cellStarts = new int[2];
                _cellPolygons = [];
                _columns = 1;
                _rows = 1;
                _cellSize = 1;
                _minX = _minY = double.PositiveInfinity;
                _maxX = _maxY = double.NegativeInfinity;
                return;
            }

            var minX = double.PositiveInfinity;
            var minY = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            foreach (var polygon in _polygons)
            {
                minX = Math.Min(minX, polygon.MinX);
                minY = Math.Min(minY, polygon.MinY);
                maxX = Math.Max(maxX, polygon.MaxX);
                maxY = Math.Max(maxY, polygon.MaxY);
            }

            // The padding of Tol lets points just outside a polygon's edge still land inside the
            // grid.
            _minX = minX - Tol;
            _minY = minY - Tol;
            _maxX = maxX + Tol;
            _maxY = maxY + Tol;
            var width = _maxX - _minX;
            var height = _maxY - _minY;
            const int cellsPerPolygon = 4;
            const int maxCellsPerAxis = 1_024;
            var target = Math.Max(1, _polygons.Length * cellsPerPolygon);
            // The cell size aims for about four cells per polygon, and is never so small that an
            // axis needs more than 1024 cells. Example: 10 polygons over a 100 by 50 area give
            // target 40 and cell size sqrt(5000/40) ≈ 11.18, so 9 columns by 5 rows.
            _cellSize = Math.Max(Math.Sqrt(width * height / target), Math.Max(width, height) / maxCellsPerAxis);
            _columns = Math.Max(1, Math.Min(maxCellsPerAxis, (int)Math.Ceiling(width / _cellSize)));
            _rows = Math.Max(1, Math.Min(maxCellsPerAxis, (int)Math.Ceiling(height / _cellSize)));

            var cellCount = _columns * _rows;
            var counts = Rent(
                buffers,
                candidate => candidate.CellStarts,
                (candidate, value) => candidate.CellStarts = value,
                cellCount + 1);
            // A rented buffer may hold old data, so the counts are cleared. Only the first
            // cellCount + 1 entries are used.
            Array.Clear(counts, 0, cellCount + 1);
            foreach (var polygon in _polygons)
            {
                var (minColumn, minRow, maxColumn, maxRow) = CellRange(polygon);
                for (var row = minRow; row <= maxRow; row++)
                {
                    for (var column = minColumn; column <= maxColumn; column++)
                        counts[row * _columns + column + 1]++;
                }
            }

            for (var index = 1; index <= cellCount; index++)
                counts[index] += counts[index - 1];
            _cellStarts = counts;
            _cellPolygons = Rent(
                buffers,
                candidate => candidate.CellPolygons,
                (candidate, value) => candidate.CellPolygons = value,
                counts[cellCount]);
            int[] cursors;
            if (FillCursorScratch is { } scratch && scratch.Length >= cellCount + 1)
            {
                cursors = scratch;
            }
            else
            {
                cursors = new int[cellCount + 1];
                FillCursorScratch = cursors;
            }

            // The cursors start at each cell's start offset and move forward as entries are
            // written. Because polygons are visited in order, each cell lists its polygon indices
            // in ascending order.
            Array.Copy(counts, cursors, cellCount + 1);
            for (var index = 0; index < _polygons.Length; index++)
            {
                var (minColumn, minRow, maxColumn, maxRow) = CellRange(_polygons[index]);
                for (var row = minRow; row <= maxRow; row++)
                {
                    for (var column = minColumn; column <= maxColumn; column++)
                        _cellPolygons[cursors[row * _columns + column]++] = index;
                }
            }
        }

        /// <summary>
        /// Returns the buffer held in buffers when it is long enough. Otherwise it allocates
        /// max(length, twice the old length) and stores the new array back. Contents are not
        /// cleared.
        /// </summary>
        private static int[] Rent(
            SecondarySearchBuffers buffers,
            Func<SecondarySearchBuffers, int[]> get,
            Action<SecondarySearchBuffers, int[]> set,
            int length)
        {
            if (buffers == null)
                return new int[length];
            var buffer = get(buffers);
            if (buffer.Length < length)
            {
                buffer = new int[Math.Max(length, buffer.Length * 2)];
                set(buffers, buffer);
            }

            return buffer;
        }

        /// <summary>
        /// Returns true when the point is inside any polygon registered in the point's cell. Each
        /// polygon is added to every cell its Tol-padded box touches, so one cell is enough.
        /// </summary>
        public bool Contains(Point2D point)
        {
            if (point.X < _minX || point.X > _maxX || point.Y < _minY || point.Y > _maxY)
                return false;
            var minX = point.X - Tol;
            var maxX = point.X + Tol;
            var cell = Row(point.Y) * _columns + Column(point.X);
            for (var index = _cellStarts[cell]; index < _cellStarts[cell + 1]; index++)
            {
                if (Contains(_polygons[_cellPolygons[index]], point, minX, maxX))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A cheap check against the polygon's box, padded by Tol, comes first. Convex polygons
        /// then take the convex test and all others the general one.
        /// </summary>
        private static bool Contains(
            HostOriginalPolygon polygon, Point2D point, double minX, double maxX)
        {
            if (polygon.MinX > maxX || polygon.MaxX < minX ||
                point.Y < polygon.MinY - Tol || point.Y > polygon.MaxY + Tol)
                return false;
            return !polygon.IsConvex
                ? ContainsSimplePolygon(polygon.Points, point)
                : ContainsConvexPolygon(polygon.Points, point);
        }

        private (int MinColumn, int MinRow, int MaxColumn, int MaxRow) CellRange(
            HostOriginalPolygon polygon) =>
            (Column(polygon.MinX - Tol), Row(polygon.MinY - Tol),
                Column(polygon.MaxX + Tol), Row(polygon.MaxY + Tol));

        /// <summary>
        /// Uses the cell index by floor, clamped to 0.._columns-1, so points on or past the far
        /// edge map to the last column.
        /// </summary>
        private int Column(double x) =>
            Math.Max(0, Math.Min(_columns - 1, (int)Math.Floor((x - _minX) / _cellSize)));

        private int Row(double y) =>
            Math.Max(0, Math.Min(_rows - 1, (int)Math.Floor((y - _minY) / _cellSize)));
    }

    private readonly record struct HostFrameEdge(Point2D Start, Point2D End);

    /// <summary>
    /// A segment with its direction and squared length worked out once. A segment with equal ends
    /// has LengthSquared 0.
    /// </summary>
    private readonly struct CandidateSegment
    {
        public CandidateSegment(Point2D start, Point2D end)
        {
            Start = start;
            End = end;
            Direction = end - start;
            LengthSquared = Direction.X * Direction.X + Direction.Y * Direction.Y;
        }

        public Point2D Start { get; }

        public Point2D End { get; }

        public Vector2D Direction { get; }

        public double LengthSquared { get; }
    }

    private readonly record struct PolygonBounds(double MinX, double MinY, double MaxX, double MaxY);

    private sealed class PreparedSourceEdges
    {
        public PreparedSourceEdges(IReadOnlyList<HostFrameEdge> edges) => Edges = edges;

        public IReadOnlyList<HostFrameEdge> Edges { get; }
    }

    private readonly partial record struct IndexedEdge : System.IEquatable<IndexedEdge>
    {
        /// <summary>
        /// An edge together with its cached minimum and maximum across the sweep axis, used when
        /// edges are ordered per axis.
        /// </summary>
        private readonly HostFrameEdge _edge;
        private readonly double _crossMin;
        private readonly double _crossMax;
    }
}
