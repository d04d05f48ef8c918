/*
 * Finds where polygon edges cross and which stretches of a region stay free between parallel
 * slices along a chosen outward axis (X when outwardAlongT is true, otherwise Y). Edge lists for
 * source polygons are built once per rings object through SourceEdgeCache, sorted by their
 * cross-axis extent and paired with region edges to collect crossing coordinates, which are then
 * de-duplicated into Tol-sized buckets. FreeAt slices the region and the active sources at one
 * outward coordinate and returns the region parts not covered by any source.
 * TryBuildSlabLegalIntervals samples FreeAt at two interior points of a slab and extrapolates
 * those intervals linearly out to both slab faces. Several helpers reuse shared scratch lists and
 * clear them before each use, so results are copied out before a scratch list is used again.
 */
using System.Runtime.CompilerServices;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Logging;

namespace Galvoto.Compute.Placement.Secondary;

public static partial class SecondaryLegalAreaFinder
{
    /// <summary>
    /// Maps each source index to the sorted, de-duplicated outward-axis coordinates where that
    /// source's edges cross the region boundary. The span passed to CollectEdgePairCrossings is
    /// infinite, so its interior-span filter drops nothing. If an index appears twice in
    /// sourceIndices, the later entry overwrites the earlier one.
    /// </summary>
    private static IReadOnlyDictionary<int, IReadOnlyList<double>> BuildRegionBoundaryCrossings(
        IReadOnlyList<int> sourceIndices,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        IReadOnlyList<HostFrameEdge> regionEdges,
        bool outwardAlongT)
    {
        var result = new Dictionary<int, IReadOnlyList<double>>();
        // Region edges are sorted once here and reused for every source, which the early exit in
        // CollectEdgePairCrossings depends on.
        var orderedRegionEdges = OrderByCrossBounds(regionEdges, outwardAlongT);
        foreach (int sourceIndex in sourceIndices)
        {
            // The scratch list is shared across iterations. This is only sound because
            // DistinctSortedCrossings copies the values into a new array before the next Clear.
            List<double> crossings = CrossingValuesScratch ??= [];
            crossings.Clear();
            CollectEdgePairCrossings(
                GetPreparedSourceEdges(sourcesHost[sourceIndex]),
                orderedRegionEdges,
                outwardAlongT,
                double.NegativeInfinity,
                double.PositiveInfinity,
                crossings);
            result[sourceIndex] = DistinctSortedCrossings(crossings);
        }

        return result;
    }

    /// <summary>
    /// Returns false when every ring is empty. The bounds are still assigned in that case, with min
    /// at +infinity and max at -infinity, so callers must check the return value before using them.
    /// </summary>
    private static bool TryGetRingsBounds(
        IReadOnlyList<IReadOnlyList<Point2D>> rings,
        out PolygonBounds bounds)
    {
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        bool found = false;
        foreach (IReadOnlyList<Point2D> ring in rings)
        {
            foreach (Point2D point in ring)
            {
                found = true;
                minX = System.Math.Min(minX, point.X);
                minY = System.Math.Min(minY, point.Y);
                maxX = System.Math.Max(maxX, point.X);
                maxY = System.Math.Max(maxY, point.Y);
            }
        }

        bounds = new PolygonBounds(minX, minY, maxX, maxY);
        return found;
    }

    /// <summary>
    /// Clips the region to the part at or beyond suffixStart in the outward direction, then
    /// delegates to ComputeRouteLeaderLowerBound. A clipped result with fewer than three vertices
    /// has no area, so positive infinity is returned to mean that nothing remains.
    /// </summary>
    private static double ComputeRemainingRegionLowerBound(
        IReadOnlyList<Point2D> regionHost,
        bool outwardAlongT,
        int outwardSign,
        double suffixStart,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        double minimumFirstLegMm,
        SearchTimingAccumulator? timing = null)
    {
        IReadOnlyList<Point2D> suffix = ClipToOutwardSuffix(regionHost, outwardAlongT, outwardSign, suffixStart);
        return suffix.Count >= 3
            ? ComputeRouteLeaderLowerBound(suffix, exitOffsets, safeEdgesHost, minimumFirstLegMm, timing)
            : double.PositiveInfinity;
    }

    /// <summary>
    /// Clips a polygon against the single half-plane beyond suffixStart, one vertex pair at a time.
    /// Example: a square spanning x 0..10 with outwardAlongT true, sign +1 and suffixStart 4 yields
    /// the rectangle x 4..10.
    /// </summary>
    private static IReadOnlyList<Point2D> ClipToOutwardSuffix(
        IReadOnlyList<Point2D> polygon,
        bool outwardAlongT,
        int outwardSign,
        double suffixStart)
    {
        // A vertex within Tol on the wrong side of suffixStart is still kept, so points lying on
        // the cut line are not split off.
        bool Keep(Point2D point)
        {
            double value = outwardAlongT ? point.X : point.Y;
            return outwardSign > 0
                ? value >= suffixStart - Tol
                : value <= suffixStart + Tol;
        }

        Point2D Intersect(Point2D first, Point2D second)
        {
            double firstValue = outwardAlongT ? first.X : first.Y;
            double delta = (outwardAlongT ? second.X : second.Y) - firstValue;
            // For an edge nearly parallel to the cut, its start point is used instead of dividing
            // by a near-zero delta.
            if (System.Math.Abs(delta) <= ParallelDenomEpsilon)
            {
                return first;
            }

            // Clamping t keeps the new point on the segment even though Keep uses a tolerance that
            // could put suffixStart slightly outside it.
            double t = FrameworkCompatibility.Clamp((suffixStart - firstValue) / delta, 0d, 1d);
            return first + ((second - first) * t);
        }

        if (polygon.Count < 3)
        {
            return [];
        }

        // Each edge adds at most two points, and only the two edges that cross the line add a new
        // point, so Count + 2 covers the common convex case without reallocating.
        var clipped = new List<Point2D>(polygon.Count + 2);
        // Starting from the last vertex makes the loop also process the closing edge from the last
        // vertex back to the first.
        Point2D previous = polygon[^1];
        bool previousKept = Keep(previous);
        for (int i = 0; i < polygon.Count; i++)
        {
            Point2D current = polygon[i];
            bool currentKept = Keep(current);
            if (currentKept)
            {
                if (!previousKept)
                {
                    clipped.Add(Intersect(previous, current));
                }

                clipped.Add(current);
            }
            else if (previousKept)
            {
                clipped.Add(Intersect(previous, current));
            }

            previous = current;
            previousKept = currentKept;
        }

        // Fewer than three points means the clip removed the polygon or left it degenerate, which
        // is reported as empty.
        return clipped.Count >= 3 ? clipped : [];
    }

    /// <summary>
    /// Emits a BoundaryVertex event for each ring vertex that lies strictly inside the slab between
    /// innerCoord and outerCoord. Vertices on either face are skipped because the slab boundaries
    /// are already break points.
    /// </summary>
    private static void AddVertexEvents(
        List<SecondarySweepEvent> events,
        SecondarySearchRegionSide side,
        IReadOnlyList<Point2D> ring,
        bool outwardAlongT,
        int outwardSign,
        double innerCoord,
        double outerCoord,
        int? sourceIndex)
    {
        double slabMin = System.Math.Min(innerCoord, outerCoord);
        double slabMax = System.Math.Max(innerCoord, outerCoord);
        foreach (Point2D point in ring)
        {
            double alongCoord = outwardAlongT ? point.X : point.Y;
            // Vertices slightly outside the slab by no more than Tol are pulled back inside by the
            // clamp below instead of being dropped.
            if (alongCoord < slabMin - Tol || alongCoord > slabMax + Tol)
            {
                continue;
            }

            alongCoord = FrameworkCompatibility.Clamp(alongCoord, slabMin, slabMax);
            if (AlmostEqual(alongCoord, innerCoord) || AlmostEqual(alongCoord, outerCoord))
            {
                continue;
            }

            // The event records the vertex's distance from the inner face in the outward
            // direction, together with its raw coordinate along the axis.
            events.Add(new SecondarySweepEvent(
                side,
                OutwardDistance(innerCoord, alongCoord, outwardSign),
                alongCoord,
                SecondarySweepEventKind.BoundaryVertex,
                sourceIndex));
        }
    }

    /// <summary>
    /// Collects crossing coordinates strictly inside the outward span, keeping one crossing per
    /// Tol-sized bucket and returning the values in ascending order. The order of the near and far
    /// bounds does not matter, because min and max are taken first.
    /// </summary>
    private static List<double> DistinctCrossingsInSpan(
        IReadOnlyList<SweepCrossing> crossings,
        double outwardNear,
        double outwardFar,
        SearchTimingAccumulator? timing = null)
    {
        long startedAt = timing is null ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
        using SecondaryPlacementDiagnosticsLogger.TimingScope _ =
            SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.search.active-crossings");
        double spanMin = System.Math.Min(outwardNear, outwardFar);
        double spanMax = System.Math.Max(outwardNear, outwardFar);
        List<(double Key, SweepCrossing Value)> byBucket = DistinctCrossingScratch ??= [];
        byBucket.Clear();
        for (int i = 0; i < crossings.Count; i++)
        {
            SweepCrossing crossing = crossings[i];
            // Crossings within Tol of either span end are dropped, since they coincide with the
            // slab faces.
            if (crossing.Coord <= spanMin + Tol || crossing.Coord >= spanMax - Tol)
            {
                continue;
            }

            // Bucketing is done by rounding, not by distance. Two values less than Tol apart can
            // land in adjacent buckets and both survive.
            double key = System.Math.Round(crossing.Coord / Tol);
            int existingIndex = -1;
            // Uses a linear search over buckets, so cost grows quadratically with the number of
            // distinct crossings.
            for (int existing = 0; existing < byBucket.Count; existing++)
            {
                if (byBucket[existing].Key.Equals(key))
                {
                    existingIndex = existing;
                    break;
                }
            }

            if (existingIndex < 0)
            {
                byBucket.Add((key, crossing));
            }
            else if (crossing.PrecedesInBucket(byBucket[existingIndex].Value))
            {
                byBucket[existingIndex] = (key, crossing);
            }
        }

        var values = new List<double>(byBucket.Count);
        for (int i = 0; i < byBucket.Count; i++)
        {
            values.Add(byBucket[i].Value.Coord);
        }
        values.Sort();
        if (timing is not null)
        {
            timing.ActiveCrossingTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
        }
        return values;
    }

    /// <summary>
    /// Returns ring edges whose outward-axis extent overlaps the slab, widened by Tol. An edge only
    /// touching a slab face is still included.
    /// </summary>
    private static List<HostFrameEdge> BuildRingEdges(
        IReadOnlyList<Point2D> ring,
        bool outwardAlongT,
        double innerCoord,
        double outerCoord)
    {
        double spanMin = System.Math.Min(innerCoord, outerCoord);
        double spanMax = System.Math.Max(innerCoord, outerCoord);
        var edges = new List<HostFrameEdge>(ring.Count);
        AppendEdgesOverlappingSlab(edges, ring, outwardAlongT, spanMin, spanMax);
        return edges;
    }

    /// <summary>
    /// The rings list object itself is the cache key. Passing a different list with the same points
    /// builds a separate edge array.
    /// </summary>
    private static IReadOnlyList<HostFrameEdge> GetPreparedSourceEdges(
        IReadOnlyList<IReadOnlyList<Point2D>> rings)
    {
        object sourceKey = rings;
        return SourceEdgeCache.GetValue(sourceKey, CreatePreparedSourceEdges).Edges;
    }

    /// <summary>
    /// Builds one closed edge list covering every ring, joining each ring's last vertex back to its
    /// first. The edge count therefore equals the total number of vertices.
    /// </summary>
    private static PreparedSourceEdges CreatePreparedSourceEdges(object key)
    {
        var rings = (IReadOnlyList<IReadOnlyList<Point2D>>)key;
        int edgeCount = 0;
        for (int ring = 0; ring < rings.Count; ring++)
        {
            edgeCount += rings[ring].Count;
        }

        var edges = new HostFrameEdge[edgeCount];
        int offset = 0;
        for (int ring = 0; ring < rings.Count; ring++)
        {
            IReadOnlyList<Point2D> points = rings[ring];
            for (int i = 0; i < points.Count; i++)
            {
                // The modulo wrap also turns a single-point ring into one zero-length edge from
                // that point to itself.
                edges[offset++] = new HostFrameEdge(points[i], points[(i + 1) % points.Count]);
            }
        }

        return new PreparedSourceEdges(edges);
    }

    private static void AppendEdgesOverlappingSlab(
        List<HostFrameEdge> edges,
        IReadOnlyList<Point2D> ring,
        bool outwardAlongT,
        double spanMin,
        double spanMax)
    {
        for (int i = 0; i < ring.Count; i++)
        {
            Point2D start = ring[i];
            Point2D end = ring[(i + 1) % ring.Count];
            double startCoord = outwardAlongT ? start.X : start.Y;
            double endCoord = outwardAlongT ? end.X : end.Y;
            double edgeMin = System.Math.Min(startCoord, endCoord);
            double edgeMax = System.Math.Max(startCoord, endCoord);
            if (edgeMax >= spanMin - Tol && edgeMin <= spanMax + Tol)
            {
                edges.Add(new HostFrameEdge(start, end));
            }
        }
    }

    /// <summary>
    /// Sorts edges by their cross-axis minimum, with ties broken by the maximum. This lets
    /// CollectEdgePairCrossings stop scanning once an edge begins beyond the current edge's range.
    /// </summary>
    private static IndexedEdge[] OrderByCrossBounds(
        IReadOnlyList<HostFrameEdge> edges,
        bool outwardAlongT)
    {
        var indexed = new IndexedEdge[edges.Count];
        for (int i = 0; i < indexed.Length; i++)
        {
            GetCrossBounds(edges[i], outwardAlongT, out double crossMin, out double crossMax);
            indexed[i] = new IndexedEdge(edges[i], crossMin, crossMax);
        }

        Array.Sort(indexed, (left, right) =>
        {
            int byMin = left.CrossMin.CompareTo(right.CrossMin);
            return byMin == 0 ? left.CrossMax.CompareTo(right.CrossMax) : byMin;
        });
        return indexed;
    }

    /// <summary>
    /// De-duplicates by Tol bucket, keeping the first value seen in each bucket, and sorts
    /// ascending. Both branches follow this rule: LINQ DistinctBy for more than 16 values and a
    /// quadratic scan for smaller lists.
    /// </summary>
    private static double[] DistinctSortedCrossings(List<double> values)
    {
        if (values.Count == 0)
        {
            return [];
        }

        if (values.Count > 16)
        {
            return values
                .DistinctBy(value => System.Math.Round(value / Tol))
                .OrderBy(value => value)
                .ToArray();
        }

        // The array is sized for the worst case with no duplicates and trimmed below only if some
        // values were dropped.
        var result = new double[values.Count];
        int count = 0;
        for (int source = 0; source < values.Count; source++)
        {
            double key = System.Math.Round(values[source] / Tol);
            bool duplicate = false;
            for (int existing = 0; existing < count; existing++)
            {
                if (System.Math.Round(result[existing] / Tol).Equals(key))
                {
                    duplicate = true;
                    break;
                }
            }

            if (!duplicate)
            {
                result[count++] = values[source];
            }
        }

        if (count != result.Length)
        {
            Array.Resize(ref result, count);
        }

        Array.Sort(result);
        return result;
    }

    /// <summary>
    /// Appends the outward-axis coordinate of every intersection between an edge in edgesA and an
    /// edge in orderedB. Only intersections strictly inside spanMin..spanMax, with Tol margins, are
    /// added. A crossing at a shared vertex can be found through more than one edge pair, so
    /// duplicates are expected and removed later by bucket de-duplication.
    /// </summary>
    private static void CollectEdgePairCrossings(
        IReadOnlyList<HostFrameEdge> edgesA,
        IReadOnlyList<IndexedEdge> orderedB,
        bool outwardAlongT,
        double spanMin,
        double spanMax,
        List<double> crossings)
    {
        if (edgesA.Count == 0 || orderedB.Count == 0)
        {
            return;
        }

        for (int a = 0; a < edgesA.Count; a++)
        {
            HostFrameEdge edgeA = edgesA[a];
            (double aMinX, double aMinY, double aMaxX, double aMaxY) = EdgeBounds(edgeA);
            GetCrossBounds(edgeA, outwardAlongT, out double aCrossMin, out double aCrossMax);
            for (int b = 0; b < orderedB.Count; b++)
            {
                IndexedEdge indexedB = orderedB[b];
                // Because orderedB is sorted by CrossMin, no later edge can overlap edgeA once one
                // begins beyond edgeA's cross range, so the loop can exit.
                if (indexedB.CrossMin > aCrossMax + Tol)
                {
                    break;
                }
                // An edge that ends before edgeA's range is skipped, but scanning continues,
                // because later edges can still have a larger CrossMax.
                if (indexedB.CrossMax < aCrossMin - Tol)
                {
                    continue;
                }

                HostFrameEdge edgeB = indexedB.Edge;
                (double bMinX, double bMinY, double bMaxX, double bMaxY) = EdgeBounds(edgeB);
                // The cheap bounding-box test in both axes filters out pairs before the exact
                // segment intersection is attempted.
                if (!BoundsOverlap(
                        (aMinX, aMinY, aMaxX, aMaxY),
                        (bMinX, bMinY, bMaxX, bMaxY),
                        Tol))
                {
                    continue;
                }

                if (!TrySegmentIntersection(edgeA.Start, edgeA.End, edgeB.Start, edgeB.End, out Point2D intersection))
                {
                    continue;
                }

                double coord = outwardAlongT ? intersection.X : intersection.Y;
                if (coord <= spanMin + Tol || coord >= spanMax - Tol)
                {
                    continue;
                }

                crossings.Add(coord);
            }
        }
    }

    /// <summary>
    /// Keeps the set of sources whose extent currently covers the sweep position. Start events add
    /// a source and end events remove it. Any other kind, or an event without a source index,
    /// leaves the set unchanged.
    /// </summary>
    private static void ApplyEvent(SecondarySweepEvent sweepEvent, SortedSet<int> active)
    {
        switch (sweepEvent.Kind)
        {
            case SecondarySweepEventKind.PolygonStart when sweepEvent.SourceIndex.HasValue:
                int source = sweepEvent.SourceIndex.Value;
                active.Add(source);
                break;
            case SecondarySweepEventKind.PolygonEnd when sweepEvent.SourceIndex.HasValue:
                int expired = sweepEvent.SourceIndex.Value;
                active.Remove(expired);
                break;
        }
    }

    /// <summary>
    /// Builds, for one slab, the free cross-axis intervals at both the near and far faces, on the
    /// assumption that they vary linearly across the slab. It returns false when the two samples
    /// disagree on how many intervals exist, which means the free layout changes inside the slab
    /// and cannot be described by one linear piece.
    /// </summary>
    private static bool TryBuildSlabLegalIntervals(
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        IReadOnlyList<int> activeSourceIndices,
        bool outwardAlongT,
        double outwardNear,
        double outwardFar,
        out IReadOnlyList<SecondaryLegalCrossInterval> legalIntervals,
        SearchTimingAccumulator? timing = null,
        Dictionary<double, IReadOnlyList<(double Start, double End)>>? freeAtCache = null)
    {
        long startedAt = timing is null ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
        using SecondaryPlacementDiagnosticsLogger.TimingScope _ =
            SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.search.slab-intervals");
        double runLength = outwardFar - outwardNear;
        // A slab with no thickness is sampled once, so its near and far intervals are identical.
        if (System.Math.Abs(runLength) <= Tol)
        {
            IReadOnlyList<(double Start, double End)> single = FreeAt(
                regionHost,
                sourcesHost,
                outwardAlongT,
                outwardNear,
                activeSourceIndices,
                timing,
                freeAtCache);
            legalIntervals = single
                .Select(interval => new SecondaryLegalCrossInterval(
                    interval.Start,
                    interval.End,
                    interval.Start,
                    interval.End))
                .ToArray();
            if (timing is not null)
            {
                timing.SlabIntervalTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
            }

            return true;
        }

        // Sampling at one third and two thirds keeps both samples away from the faces, where
        // crossings and vertex events sit.
        double mid1 = outwardNear + (runLength * (1d / 3d));
        double mid2 = outwardNear + (runLength * (2d / 3d));
        IReadOnlyList<(double Start, double End)> at1 = FreeAt(
            regionHost, sourcesHost, outwardAlongT, mid1, activeSourceIndices, timing, freeAtCache);
        IReadOnlyList<(double Start, double End)> at2 = FreeAt(
            regionHost, sourcesHost, outwardAlongT, mid2, activeSourceIndices, timing, freeAtCache);

        // When neither sample has free space, the slab is taken as fully blocked, which is a valid
        // result and returns true.
        if (at1.Count == 0 && at2.Count == 0)
        {
            legalIntervals = [];
            if (timing is not null)
            {
                timing.SlabIntervalTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
            }

            return true;
        }

        if (at1.Count != at2.Count)
        {
            legalIntervals = [];
            if (timing is not null)
            {
                timing.SlabIntervalTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
            }

            return false;
        }

        var intervals = new SecondaryLegalCrossInterval[at1.Count];
        // Multiplying by outwardScale, toNear becomes -1 and toFar becomes 2 in units of the
        // sample gap. For example, starts of 10 at mid1 and 13 at mid2 extrapolate to 7 at the
        // near face and 16 at the far face.
        const double toNear = 0d - (1d / 3d);
        const double toFar = 1d - (1d / 3d);
        double outwardScale = 3d;
        // Intervals are paired by index, so both FreeAt results must list them in the same order.
        for (int i = 0; i < at1.Count; i++)
        {
            double startNear = at1[i].Start + ((at2[i].Start - at1[i].Start) * toNear * outwardScale);
            double endNear = at1[i].End + ((at2[i].End - at1[i].End) * toNear * outwardScale);
            double startFar = at1[i].Start + ((at2[i].Start - at1[i].Start) * toFar * outwardScale);
            double endFar = at1[i].End + ((at2[i].End - at1[i].End) * toFar * outwardScale);
            // Extrapolating far beyond the samples can flip an interval's ends, so they are
            // swapped back to keep start no greater than end.
            if (endNear < startNear)
            {
                (startNear, endNear) = (endNear, startNear);
            }

            if (endFar < startFar)
            {
                (startFar, endFar) = (endFar, startFar);
            }

            intervals[i] = new SecondaryLegalCrossInterval(
                startNear,
                endNear,
                startFar,
                endFar);
        }

        legalIntervals = intervals;
        if (timing is not null)
        {
            timing.SlabIntervalTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
        }

        return true;
    }

    /// <summary>
    /// Returns the parts of the region's slice at outwardCoord that are not covered by any active
    /// source's slice. Results are stored in the optional cache, keyed by the exact double value,
    /// so only an identical coordinate hits it.
    /// </summary>
    private static IReadOnlyList<(double Start, double End)> FreeAt(
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        bool outwardAlongT,
        double outwardCoord,
        IReadOnlyList<int> activeIndices,
        SearchTimingAccumulator? timing = null,
        Dictionary<double, IReadOnlyList<(double Start, double End)>>? freeAtCache = null)
    {
        if (freeAtCache is not null &&
            freeAtCache.TryGetValue(outwardCoord, out IReadOnlyList<(double Start, double End)>? cachedFreeIntervals))
        {
            return cachedFreeIntervals;
        }

        long startedAt = timing is null ? 0L : System.Diagnostics.Stopwatch.GetTimestamp();
        using SecondaryPlacementDiagnosticsLogger.TimingScope _ =
            SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.search.slice-free-intervals");
        // The crossing scratch list is passed to every slice call below, so one buffer is reused
        // for the region and for each source.
        List<double> crossings = FreeAtCrossingScratch ??= [];
        List<(double Start, double End)> regionParts = FreeAtRegionScratch ??= [];
        regionParts.Clear();
        PolygonUnion2D.AppendRingSlice(
            regionHost,
            outwardAlongT,
            outwardCoord,
            crossings,
            regionParts);
        if (regionParts.Count == 0)
        {
            (double Start, double End)[] emptyIntervals = [];
            // An empty region slice is cached too, so repeated probes at this coordinate skip the
            // slicing work.
            freeAtCache?.Add(outwardCoord, emptyIntervals);
            if (timing is not null)
            {
                timing.SliceFreeIntervalTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
            }

            return emptyIntervals;
        }

        List<(double Start, double End)> blocked = FreeAtBlockedScratch ??= [];
        blocked.Clear();
        for (int i = 0; i < activeIndices.Count; i++)
        {
            PolygonUnion2D.AppendSlice(
                sourcesHost[activeIndices[i]],
                outwardAlongT,
                outwardCoord,
                crossings,
                blocked);
        }

        // Overlapping source slices are merged before the complement, so each covered stretch is
        // subtracted once from the region parts.
        MergeIntervalsInPlace(blocked);
        IReadOnlyList<(double Start, double End)> freeIntervals = ComplementBlocked(regionParts, blocked);
        freeAtCache?.Add(outwardCoord, freeIntervals);
        if (timing is not null)
        {
            timing.SliceFreeIntervalTicks += System.Diagnostics.Stopwatch.GetTimestamp() - startedAt;
        }

        return freeIntervals;
    }

}
