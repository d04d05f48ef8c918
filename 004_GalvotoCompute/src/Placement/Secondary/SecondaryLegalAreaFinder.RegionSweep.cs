/*
 * Sweeps one secondary search region across the host's oriented frame and turns it into sweep
 * events, slabs and legal areas in a shared SearchSink. ProcessRegion moves the region boundary
 * into the host frame, picks the sources whose bounds overlap it, builds and sorts base events,
 * and walks them in groups of almost equal outward coordinate while a SweepCrossingQueue updates
 * the active source set. Each gap between groups is split at the boundary crossings found inside
 * it, and every sub-slab goes to EmitSlabAndAreas. EmitSlabAndAreas either publishes legal
 * intervals directly or refines the slab by splitting, bisecting or sampling stations.
 * PublishSlabLegalAreas records the slab, builds one area per non-empty interval with its two
 * leader lower bounds, and dispatches it. The sink, the stableOrder counter passed by reference,
 * the optional timing accumulator and the per-gap free-interval cache are shared by all of these
 * calls.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Sweep over the oriented host frame. Sorted boundary events drive an active source
/// registry; slabs between event coordinates are split at boundary crossings and each
/// slab publishes its <see cref="SecondaryLegalArea"/> values. Every slab and area records
/// its outward distance range.
/// </summary>
public static partial class SecondaryLegalAreaFinder
{
    /// <summary>
    /// Returns Completed when the sweep runs out of event groups or the region has no usable
    /// outward range, and SkippedByBound when the whole region is ruled out before any work.
    /// Returns StoppedByBound when the part beyond the current gap is ruled out, and TimedOut when
    /// isSearchExpired reports true. When shouldStopRemaining is set but hasLeaderBound is null,
    /// the bound checks always run; a hasLeaderBound returning false disables that particular
    /// check. Anything added to the sink before an early return stays there.
    /// </summary>
    private static RegionProcessOutcome ProcessRegion(
        SecondarySearchRegion region,
        OBB host,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        HostOriginalPolygonIndex originalsHost,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        double minimumFirstLegMm,
        SearchSink sink,
        SourceCrossingCache crossingCache,
        Func<double, bool>? shouldStopRemaining,
        Func<bool>? hasLeaderBound,
        ref int stableOrder,
        SearchTimingAccumulator? timing = null,
        Func<bool>? isSearchExpired = null)
    {
        var side = region.Side;
        // Counted before any early return, so regions that end with no range or are skipped by the
        // bound still count as visited.
        sink.RegionsVisited++;
        var regionTimer = Stopwatch.StartNew();
        using var regionSpan = SecondaryPlacementDiagnosticsLogger.BeginTiming(
            $"secondary.search.region.{side.ToString().ToLowerInvariant()}");
        using var processRegionTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
            "placement.secondary.search.process-region");

        // These counts are taken before the sweep so that each REGION_RESULT line reports only
        // what this region added.
        var eventsBeforeRegion = sink.EventCount;
        var slabsBeforeRegion = sink.SlabCount;
        var areasBeforeRegion = sink.AreaCount;
        var candidatesBeforeRegion = sink.Candidates?.Count ?? 0;

        SecondaryPlacementDiagnosticsLogger.WriteLazy(
            () => $"REGION_START side={side} boundaryVertices={region.BoundaryPolygon.Count} " +
                  $"isEmpty={region.IsEmpty}");

        // The side picks which host-frame coordinate is the sweep axis. It also picks the sign
        // that OutwardDistance uses with innerCoord to turn a coordinate into a distance from the
        // region's inner end.
        var outwardAlongT = IsOutwardAlongT(side);
        var outwardSign = OutwardSign(side);
        // All geometry from here on is in the host frame; only area boundaries are mapped back
        // with ToWorld when areas are published.
        var boundary = TransformRing(region.BoundaryPolygon, host);
        // A region whose outward range cannot be found is reported as Completed, not
        // SkippedByBound, so the caller does not treat it as ruled out by a bound.
        if (!TryGetOutwardRange(boundary, outwardAlongT, outwardSign, out var innerCoord, out var outerCoord, out var outwardSpan))
        {
            regionTimer.Stop();
            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => $"REGION_RESULT side={side} outcome=no-outward-range elapsedMs={regionTimer.Elapsed.TotalMilliseconds:F1}");
            return RegionProcessOutcome.Completed;
        }
        // A span no larger than Tol cannot hold a slab wider than the tolerance used to group
        // events, so the region ends here as Completed with nothing published.
        if (outwardSpan <= Tol)
        {
            regionTimer.Stop();
            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => $"REGION_RESULT side={side} outcome=zero-span outwardSpanMm={outwardSpan:F3} " +
                      $"elapsedMs={regionTimer.Elapsed.TotalMilliseconds:F1}");
            return RegionProcessOutcome.Completed;
        }

        // Early stop: every route leaving this region costs at least
        // ComputeRouteLeaderLowerBound, so once that bound is enough to stop, the whole
        // region is skipped before any source selection or crossing work.
        if (shouldStopRemaining != null
            && (hasLeaderBound == null || hasLeaderBound())
            && shouldStopRemaining(ComputeRouteLeaderLowerBound(boundary, exitOffsets, safeEdgesHost, minimumFirstLegMm, timing)))
        {
            regionTimer.Stop();
            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => $"REGION_RESULT side={side} outcome=skipped-by-bound elapsedMs={regionTimer.Elapsed.TotalMilliseconds:F1}");
            return RegionProcessOutcome.SkippedByBound;
        }

        // Stays zero when timing is null; the null-conditional compound assignment below is then
        // skipped entirely.
        var prepareTicksStarted = timing is null ? 0L : Stopwatch.GetTimestamp();

        // Only these sources, chosen by bounding-box overlap, produce events and boundary
        // crossings, so a source outside them can never become active in this region.
        var regionSourceIndices = SelectSourcesForRegion(boundary, sourcesHost);
        // These edges are used to precompute where the selected sources cross the region boundary.
        var edges = BuildRingEdges(boundary, outwardAlongT, innerCoord, outerCoord);
        var boundaryCrossingLists = BuildRegionBoundaryCrossings(
            regionSourceIndices,
            sourcesHost,
            edges,
            outwardAlongT);
        // Base events hold the region's inner and outer ends, the region and source vertices, and
        // one start and end per source. Sorting by CompareEvents places events with almost equal
        // coordinates next to each other, so the grouping loop below can consume them together.
        var events = BuildBaseEvents(side, boundary, sourcesHost, regionSourceIndices, outwardAlongT, outwardSign, innerCoord, outerCoord);
        events.Sort(CompareEvents);
        var regionEdges = BuildRingEdges(boundary, outwardAlongT, innerCoord, outerCoord);
        // One crossing queue for the whole sweep of this region.
        var crossingQueue = new SweepCrossingQueue(
            crossingCache, boundaryCrossingLists, outwardAlongT, outwardSign);
        timing?.RegionPreparationTicks += Stopwatch.GetTimestamp() - prepareTicksStarted;
        // Holds source indices and is updated by crossingQueue.Apply. Because it is a SortedSet,
        // its snapshot array comes out in ascending index order.
        var active = new SortedSet<int>();
        // The snapshot starts dirty so the first gap builds it. After that it is rebuilt only when
        // a PolygonStart or PolygonEnd event was applied, and slabs emitted in between share the
        // same array.
        int[] activeSnapshot = Array.Empty<int>();
        var snapshotDirty = true;
        // Reused for every gap and cleared before each use.
        var slabCoordinates = new List<double>();
        var index = 0;

        // Each pass consumes one group of events at one coordinate and then, if events remain,
        // processes the gap up to the next group's coordinate.
        while (index < events.Count)
        {
            // Cancellation throws out of the sweep, while expiry returns TimedOut after logging
            // how much this region had already added to the sink.
            AutoTagLiveProgress.ThrowIfCancelRequested();
            if (isSearchExpired?.Invoke() == true)
            {
                regionTimer.Stop();
                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"REGION_RESULT side={side} outcome=timed-out baseEvents={events.Count} " +
                          $"eventsAdded={sink.EventCount - eventsBeforeRegion} slabsAdded={sink.SlabCount - slabsBeforeRegion} " +
                          $"areasAdded={sink.AreaCount - areasBeforeRegion} " +
                          $"elapsedMs={regionTimer.Elapsed.TotalMilliseconds:F1}");
                return RegionProcessOutcome.TimedOut;
            }
            var coord = events[index].HostFrameOutwardCoord;
            // Every event is compared with the group's first coordinate, not with its neighbour,
            // so a chain of small steps cannot stretch one group past AlmostEqual of its start.
            while (index < events.Count && AlmostEqual(events[index].HostFrameOutwardCoord, coord))
            {
                sink.AddEvent(events[index]);
                crossingQueue.Apply(events[index], active);
                // Apply sees every event, including vertex and region events, but only
                // PolygonStart and PolygonEnd events mark the snapshot stale.
                if (events[index].Kind is SecondarySweepEventKind.PolygonStart or SecondarySweepEventKind.PolygonEnd)
                {
                    snapshotDirty = true;
                }
                index++;
            }

            // After the last group there is no further coordinate, so no slab lies beyond it.
            if (index >= events.Count)
            {
                break;
            }

            // nextCoord begins the following group, so no base event lies strictly inside the gap
            // from coord to nextCoord.
            var nextCoord = events[index].HostFrameOutwardCoord;
            if (!AlmostEqual(nextCoord, coord))
            {
                var slabCrossingsTicks = timing is null ? 0L : Stopwatch.GetTimestamp();
                if (snapshotDirty)
                {
                    activeSnapshot = active.ToArray();
                    snapshotDirty = false;
                }

                // TakeSlab returns the crossings for this gap given the current active set.
                // DistinctCrossingsInSpan keeps distinct crossing coordinates within the span, and
                // each is recorded as a BoundaryCrossing event at its outward distance.
                var slabCrossings = crossingQueue.TakeSlab(coord, nextCoord, active, timing);
                var distinctCrossings = DistinctCrossingsInSpan(slabCrossings, coord, nextCoord, timing);
                slabCoordinates.Clear();
                slabCoordinates.Add(coord);
                foreach (var crossing in distinctCrossings)
                {
                    slabCoordinates.Add(crossing);
                    sink.AddEvent(new SecondarySweepEvent(
                        side,
                        OutwardDistance(innerCoord, crossing, outwardSign),
                        crossing,
                        SecondarySweepEventKind.BoundaryCrossing));
                }

                slabCoordinates.Add(nextCoord);
                // Duplicates are removed by rounding c / Tol to a bucket, and the result is
                // ordered by outward distance so sub-slabs run from near to far. For example,
                // coord 10, two crossings near 12 that round to one bucket, and nextCoord 15 give
                // 10, 12, 15, so sub-slabs 10–12 and 12–15. Two values on either side of a bucket
                // edge can both survive; the AlmostEqual check in the loop below skips the empty
                // span they form.
                if (distinctCrossings.Count > 0)
                {
                    var distinct = slabCoordinates
                        .DistinctBy(c => System.Math.Round(c / Tol))
                        .OrderBy(c => OutwardDistance(innerCoord, c, outwardSign))
                        .ToList();
                    slabCoordinates.Clear();
                    slabCoordinates.AddRange(distinct);
                }
                if (timing is not null)
                {
                    timing.SlabCoordinateTicks += Stopwatch.GetTimestamp() - slabCrossingsTicks;
                }

                // Free-interval results are shared across the sub-slabs only when the
                // span is split by crossings.
                var crossingFreeAtCache = distinctCrossings.Count > 0
                    ? new Dictionary<double, IReadOnlyList<(double Lo, double Hi)>>()
                    : null;
                // Each consecutive pair of coordinates is one sub-slab. Its outward distances are
                // measured from innerCoord so they line up with the region's base events.
                for (var span = 0; span + 1 < slabCoordinates.Count; span++)
                {
                    var outwardNear = slabCoordinates[span];
                    var outwardFar = slabCoordinates[span + 1];
                    if (AlmostEqual(outwardNear, outwardFar))
                    {
                        continue;
                    }

                    // The whole slabCrossings list is passed on so EmitSlabAndAreas can re-filter
                    // it to a narrower span if it has to refine.
                    EmitSlabAndAreas(
                        side,
                        boundary,
                        sourcesHost,
                        originalsHost,
                        activeSnapshot,
                        regionEdges,
                        outwardAlongT,
                        outwardSign,
                        innerCoord,
                        outwardNear,
                        outwardFar,
                        OutwardDistance(innerCoord, outwardNear, outwardSign),
                        OutwardDistance(innerCoord, outwardFar, outwardSign),
                        exitOffsets,
                        safeEdgesHost,
                        minimumFirstLegMm,
                        host,
                        sink,
                        ref stableOrder,
                        slabCrossings,
                        timing,
                        crossingFreeAtCache);
                }

                // Everything left in this region lies beyond nextCoord; stop once its
                // lower bound is enough for the caller.
                if (shouldStopRemaining != null
                    && (hasLeaderBound == null || hasLeaderBound())
                    && index < events.Count)
                {
                    // The bound covers only the boundary beyond nextCoord, so slabs already
                    // emitted for this gap stay in the sink when the region stops here.
                    var remainingLower = ComputeRemainingRegionLowerBound(
                        boundary, outwardAlongT, outwardSign, nextCoord, exitOffsets, safeEdgesHost,
                        minimumFirstLegMm, timing);
                    if (shouldStopRemaining(remainingLower))
                    {
                        regionTimer.Stop();
                        SecondaryPlacementDiagnosticsLogger.WriteLazy(
                            () => $"REGION_RESULT side={side} outcome=stopped-by-bound baseEvents={events.Count} " +
                                  $"eventsAdded={sink.EventCount - eventsBeforeRegion} slabsAdded={sink.SlabCount - slabsBeforeRegion} " +
                                  $"areasAdded={sink.AreaCount - areasBeforeRegion} " +
                                  $"elapsedMs={regionTimer.Elapsed.TotalMilliseconds:F1}");
                        return RegionProcessOutcome.StoppedByBound;
                    }
                }
            }
        }

        // Reached when the loop runs out of event groups.
        regionTimer.Stop();
        SecondaryPlacementDiagnosticsLogger.WriteLazy(
            () => $"REGION_RESULT side={side} outcome=complete baseEvents={events.Count} " +
                  $"regionSources={regionSourceIndices.Count} eventsAdded={sink.EventCount - eventsBeforeRegion} " +
                  $"slabsAdded={sink.SlabCount - slabsBeforeRegion} " +
                  $"areasAdded={sink.AreaCount - areasBeforeRegion} " +
                  $"candidatesAdded={(sink.Candidates?.Count ?? 0) - candidatesBeforeRegion} " +
                  $"elapsedMs={regionTimer.Elapsed.TotalMilliseconds:F1}");
        return RegionProcessOutcome.Completed;
    }

    /// <summary>
    /// Publishes the legal areas of one slab from outwardNear to outwardFar, with outwardDistanceLo
    /// and outwardDistanceHi as its distances. If TryBuildSlabLegalIntervals cannot settle the slab
    /// and the slab is wider than 0.02 in the sweep coordinate, it is split at its interior
    /// crossings or else bisected, and the parts recurse. A slab of 0.02 or less goes to
    /// EmitUnresolvedStations. Bisection halves the width each time, so a width of 1 reaches
    /// 0.015625 after six halvings. freeAtCache is passed unchanged to every recursive call.
    /// </summary>
    private static void EmitSlabAndAreas(
        SecondarySearchRegionSide side,
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        HostOriginalPolygonIndex originalsHost,
        IReadOnlyList<int> activeSnapshot,
        IReadOnlyList<HostFrameEdge> regionEdges,
        bool outwardAlongT,
        int outwardSign,
        double innerCoord,
        double outwardNear,
        double outwardFar,
        double outwardDistanceLo,
        double outwardDistanceHi,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        double minimumFirstLegMm,
        OBB host,
        SearchSink sink,
        ref int stableOrder,
        IReadOnlyList<SweepCrossing> slabCrossings,
        SearchTimingAccumulator? timing = null,
        Dictionary<double, IReadOnlyList<(double Lo, double Hi)>>? freeAtCache = null)
    {
        AutoTagLiveProgress.ThrowIfCancelRequested();
        // Every frame raises SlabEmissionDepth, but only the frame that found it at zero starts a
        // timer. Time spent in recursive calls is therefore counted once in SlabEmissionTicks, and
        // the finally block lowers the depth even when cancellation throws.
        var outermostSlabFrame = timing is not null && timing.SlabEmissionDepth++ == 0;
        var slabStartedAt = outermostSlabFrame ? Stopwatch.GetTimestamp() : 0L;
        try
        {
            IReadOnlyList<SecondaryLegalCrossInterval>? legalIntervals;
            if (!TryBuildSlabLegalIntervals(
                regionHost,
                sourcesHost,
                activeSnapshot,
                outwardAlongT,
                outwardNear,
                outwardFar,
                out legalIntervals,
                timing,
                freeAtCache))
            {
                var midpoint = 0.5 * (outwardNear + outwardFar);
                // 0.02 is the refinement floor in sweep-coordinate units; narrower inconclusive
                // slabs are sampled instead of split.
                if (System.Math.Abs(outwardFar - outwardNear) > 0.02)
                {
                    // The slab's crossings are re-filtered to this narrower span and go through
                    // the same bucket dedup and outward ordering. More than two points means at
                    // least one crossing lies strictly inside; otherwise the slab falls through to
                    // bisection.
                    var crossings = DistinctCrossingsInSpan(slabCrossings, outwardNear, outwardFar, timing);
                    if (crossings.Count > 0)
                    {
                        var split = new List<double> { outwardNear };
                        foreach (var crossing in crossings)
                        {
                            split.Add(crossing);
                            sink.AddEvent(new SecondarySweepEvent(
                                side,
                                OutwardDistance(innerCoord, crossing, outwardSign),
                                crossing,
                                SecondarySweepEventKind.BoundaryCrossing));
                        }

                        split.Add(outwardFar);
                        split = split
                            .DistinctBy(c => System.Math.Round(c / Tol))
                            .OrderBy(c => OutwardDistance(innerCoord, c, outwardSign))
                            .ToList();
                        if (split.Count > 2)
                        {
                            for (var index = 0; index + 1 < split.Count; index++)
                            {
                                var splitNear = split[index];
                                var splitFar = split[index + 1];
                                if (AlmostEqual(splitNear, splitFar))
                                {
                                    continue;
                                }

                                EmitSlabAndAreas(
                                    side,
                                    regionHost,
                                    sourcesHost,
                                    originalsHost,
                                    activeSnapshot,
                                    regionEdges,
                                    outwardAlongT,
                                    outwardSign,
                                    innerCoord,
                                    splitNear,
                                    splitFar,
                                    OutwardDistance(innerCoord, splitNear, outwardSign),
                                    OutwardDistance(innerCoord, splitFar, outwardSign),
                                    exitOffsets,
                                    safeEdgesHost,
                                    minimumFirstLegMm,
                                    host,
                                    sink,
                                    ref stableOrder,
                                    slabCrossings,
                                    timing,
                                    freeAtCache);
                            }

                            // Returning here stops the parent from also bisecting a slab its parts
                            // already covered.
                            return;
                        }
                    }

                    // The midpoint's distance is computed once and serves as the upper distance of
                    // the near half and the lower distance of the far half, so the halves meet
                    // exactly. The midpoint is recorded as a BoundaryCrossing event, the same as a
                    // real split point.
                    var recursionOutwardDistance = OutwardDistance(innerCoord, midpoint, outwardSign);
                    sink.AddEvent(new SecondarySweepEvent(
                        side,
                        recursionOutwardDistance,
                        midpoint,
                        SecondarySweepEventKind.BoundaryCrossing));
                    EmitSlabAndAreas(
                        side,
                        regionHost,
                        sourcesHost,
                        originalsHost,
                        activeSnapshot,
                        regionEdges,
                        outwardAlongT,
                        outwardSign,
                        innerCoord,
                        outwardNear,
                        midpoint,
                        outwardDistanceLo,
                        recursionOutwardDistance,
                        exitOffsets,
                        safeEdgesHost,
                        minimumFirstLegMm,
                        host,
                        sink,
                        ref stableOrder,
                        slabCrossings,
                        timing,
                        freeAtCache);
                    EmitSlabAndAreas(
                        side,
                        regionHost,
                        sourcesHost,
                        originalsHost,
                        activeSnapshot,
                        regionEdges,
                        outwardAlongT,
                        outwardSign,
                        innerCoord,
                        midpoint,
                        outwardFar,
                        recursionOutwardDistance,
                        outwardDistanceHi,
                        exitOffsets,
                        safeEdgesHost,
                        minimumFirstLegMm,
                        host,
                        sink,
                        ref stableOrder,
                        slabCrossings,
                        timing,
                        freeAtCache);
                    return;
                }

                // Reached only for an unresolved slab no wider than 0.02.
                EmitUnresolvedStations(
                    side,
                    regionHost,
                    sourcesHost,
                    originalsHost,
                    activeSnapshot,
                    outwardAlongT,
                    outwardSign,
                    innerCoord,
                    outwardNear,
                    outwardFar,
                    exitOffsets,
                    safeEdgesHost,
                    minimumFirstLegMm,
                    host,
                    sink,
                    ref stableOrder,
                    timing,
                    freeAtCache);
                return;
            }

            // Reached only when TryBuildSlabLegalIntervals succeeded and set legalIntervals.
            PublishSlabLegalAreas(
                side,
                outwardAlongT,
                outwardNear,
                outwardFar,
                outwardDistanceLo,
                outwardDistanceHi,
                activeSnapshot,
                legalIntervals,
                exitOffsets,
                safeEdgesHost,
                minimumFirstLegMm,
                host,
                originalsHost,
                sink,
                ref stableOrder,
                timing);
        }
        finally
        {
            if (timing is not null)
            {
                timing.SlabEmissionDepth--;
                if (outermostSlabFrame)
                {
                    timing.SlabEmissionTicks += Stopwatch.GetTimestamp() - slabStartedAt;
                }
            }
        }
    }

    // Inconclusive narrow slab: evaluated exactly at two stations just inside each end
    // (a single station at the near end when the slab is degenerate), each published as a
    // thin slab with a half-width of at most 0.0025 mm.
    private static void EmitUnresolvedStations(
        SecondarySearchRegionSide side,
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        HostOriginalPolygonIndex originalsHost,
        IReadOnlyList<int> activeSnapshot,
        bool outwardAlongT,
        int outwardSign,
        double innerCoord,
        double outwardNear,
        double outwardFar,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        double minimumFirstLegMm,
        OBB host,
        SearchSink sink,
        ref int stableOrder,
        SearchTimingAccumulator? timing = null,
        Dictionary<double, IReadOnlyList<(double Lo, double Hi)>>? freeAtCache = null)
    {
        // For a span of 0.01 the inset is min(0.0025, max(1e-9, 1e-8)) = 1e-8, and the half-width
        // is min(0.0025, 0.001) = 0.001. For a span of 1e-10 the inset falls back to a quarter of
        // the span, 2.5e-11, so the two samples never pass each other. away carries the span's
        // sign, so the insets move inward even when outwardFar is the smaller raw coordinate.
        var span = outwardFar - outwardNear;
        var spanAbs = System.Math.Abs(span);
        var away = span >= 0d ? 1d : -1d;
        var insetStart = spanAbs <= 0d ? 0d : System.Math.Min(spanAbs * 0.25, System.Math.Max(1e-9, spanAbs * 1e-6));
        var nearSample = outwardNear + away * insetStart;
        var farSample = outwardFar - away * insetStart;
        var halfWidth = spanAbs <= 0d ? 0.0025 : System.Math.Min(0.0025, spanAbs * 0.1);
        // Keeps the half-width from dropping below ParallelDenomEpsilon on extremely thin spans.
        if (halfWidth < ParallelDenomEpsilon)
        {
            halfWidth = ParallelDenomEpsilon;
        }

        // The two samples can also collide through floating-point rounding; then, as for a zero
        // span, a single station at outwardNear is published.
        if (nearSample == farSample || spanAbs <= 0d)
        {
            EmitStationSlab(side, regionHost, sourcesHost, originalsHost, activeSnapshot, outwardAlongT, outwardSign, innerCoord, outwardNear, halfWidth, exitOffsets, safeEdgesHost, minimumFirstLegMm, host, sink, ref stableOrder, timing, freeAtCache);
            return;
        }

        EmitStationSlab(side, regionHost, sourcesHost, originalsHost, activeSnapshot, outwardAlongT, outwardSign, innerCoord, nearSample, halfWidth, exitOffsets, safeEdgesHost, minimumFirstLegMm, host, sink, ref stableOrder, timing, freeAtCache);
        EmitStationSlab(side, regionHost, sourcesHost, originalsHost, activeSnapshot, outwardAlongT, outwardSign, innerCoord, farSample, halfWidth, exitOffsets, safeEdgesHost, minimumFirstLegMm, host, sink, ref stableOrder, timing, freeAtCache);
    }

    /// <summary>
    /// Publishes one thin slab centred on sampleCoord. FreeAt gives the free runs at that single
    /// coordinate, and with none, nothing is added to the sink, not even a slab. The ends are
    /// sampleCoord minus and plus halfWidth, swapped when needed so outwardNear has the smaller
    /// outward distance. Each free run becomes a legal interval that repeats its start and end for
    /// both pairs of constructor values, so one cross-range covers the whole thin slab.
    /// </summary>
    private static void EmitStationSlab(
        SecondarySearchRegionSide side,
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        HostOriginalPolygonIndex originalsHost,
        IReadOnlyList<int> activeSnapshot,
        bool outwardAlongT,
        int outwardSign,
        double innerCoord,
        double sampleCoord,
        double halfWidth,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        double minimumFirstLegMm,
        OBB host,
        SearchSink sink,
        ref int stableOrder,
        SearchTimingAccumulator? timing = null,
        Dictionary<double, IReadOnlyList<(double Lo, double Hi)>>? freeAtCache = null)
    {
        var freeRun = FreeAt(regionHost, sourcesHost, outwardAlongT, sampleCoord, activeSnapshot, timing, freeAtCache);
        if (freeRun.Count == 0)
        {
            return;
        }

        var lowerCoord = sampleCoord - halfWidth;
        var upperCoord = sampleCoord + halfWidth;
        double outwardNear;
        double outwardFar;
        if (OutwardDistance(innerCoord, lowerCoord, outwardSign) <= OutwardDistance(innerCoord, upperCoord, outwardSign))
        {
            outwardNear = lowerCoord;
            outwardFar = upperCoord;
        }
        else
        {
            outwardNear = upperCoord;
            outwardFar = lowerCoord;
        }

        var outwardDistanceLo = OutwardDistance(innerCoord, outwardNear, outwardSign);
        var outwardDistanceHi = OutwardDistance(innerCoord, outwardFar, outwardSign);

        SecondaryLegalCrossInterval[] legal =
            freeRun.Select(interval => new SecondaryLegalCrossInterval(
                interval.Start,
                interval.End,
                interval.Start,
                interval.End)).ToArray();
        PublishSlabLegalAreas(
            side,
            outwardAlongT,
            outwardNear,
            outwardFar,
            outwardDistanceLo,
            outwardDistanceHi,
            activeSnapshot,
            legal,
            exitOffsets,
            safeEdgesHost,
            minimumFirstLegMm,
            host,
            originalsHost,
            sink,
            ref stableOrder,
            timing);
    }

    /// <summary>
    /// The slab is added to the sink first, even when no interval yields an area. Each non-empty
    /// interval becomes a host-frame boundary, which is mapped to world coordinates, given a domain
    /// and a route leader lower bound, and dispatched. Areas are dispatched one at a time, so a
    /// visitor sees each area before the next is built. timing splits the cost into construction,
    /// the two bounds and dispatch.
    /// </summary>
    private static void PublishSlabLegalAreas(
        SecondarySearchRegionSide side,
        bool outwardAlongT,
        double outwardNear,
        double outwardFar,
        double outwardDistanceLo,
        double outwardDistanceHi,
        IReadOnlyList<int> activeSnapshot,
        IReadOnlyList<SecondaryLegalCrossInterval> legalIntervals,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        double minimumFirstLegMm,
        OBB host,
        HostOriginalPolygonIndex originalsHost,
        SearchSink sink,
        ref int stableOrder,
        SearchTimingAccumulator? timing = null)
    {
        sink.AddSlab(new SecondarySweepSlab(
            side,
            outwardDistanceLo,
            outwardDistanceHi,
            outwardNear,
            outwardFar,
            activeSnapshot,
            legalIntervals));

        foreach (var interval in legalIntervals)
        {
            if (interval.IsEmpty)
            {
                continue;
            }

            var areaConstructionStarted = timing is null ? 0L : Stopwatch.GetTimestamp();
            // The outline comes from the slab ends and the interval. Fewer than three points
            // cannot enclose an area, and construction time is still recorded before the interval
            // is skipped.
            var boundaryHost = BuildLegalAreaBoundaryHost(outwardAlongT, outwardNear, outwardFar, interval);
            if (boundaryHost.Length < 3)
            {
                if (timing is not null)
                {
                    timing.AreaConstructionTicks += Stopwatch.GetTimestamp() - areaConstructionStarted;
                }
                continue;
            }

            var boundaryWorld = new Point2D[boundaryHost.Length];
            for (var pointIndex = 0; pointIndex < boundaryHost.Length; pointIndex++)
            {
                boundaryWorld[pointIndex] = ToWorld(host, boundaryHost[pointIndex]);
            }

            var straightAreaBoundTicks = timing is null ? 0L : Stopwatch.GetTimestamp();
            var areaDomainLeader = ComputeDomainLeaderLowerBound(boundaryHost, exitOffsets, safeEdgesHost);
            if (timing is not null)
            {
                timing.StraightAreaBoundTicks += Stopwatch.GetTimestamp() - straightAreaBoundTicks;
            }
            var areaRouteBoundTicks = timing is null ? 0L : Stopwatch.GetTimestamp();
            var areaRouteLeader = ComputeRouteLeaderLowerBound(boundaryHost, exitOffsets, safeEdgesHost, minimumFirstLegMm, timing);
            if (timing is not null)
            {
                timing.AreaRouteBoundTicks += Stopwatch.GetTimestamp() - areaRouteBoundTicks;
            }
            // The id is read from sink.AreaCount before AddArea runs.
            var areaId = sink.AreaCount;
            var area = new SecondaryLegalArea(
                side,
                areaId,
                outwardDistanceLo,
                outwardDistanceHi,
                interval,
                boundaryHost,
                boundaryWorld,
                areaDomainLeader,
                areaRouteLeader);
            if (timing is not null)
            {
                timing.AreaConstructionTicks += Stopwatch.GetTimestamp() - areaConstructionStarted;
            }

            // Each area is dispatched as soon as it is built: either its candidates are
            // emitted or the area is handed to the visitor.
            var areaDispatchTicks = timing is null ? 0L : Stopwatch.GetTimestamp();
            sink.AddArea(area);
            // When the sink collects candidates, the area is expanded into them and stableOrder
            // advances. Otherwise the optional visitor receives the area, and with neither set the
            // area is only stored.
            if (sink.Candidates is not null)
            {
                EmitCandidatesForArea(
                    area,
                    exitOffsets,
                    safeEdgesHost,
                    host,
                    originalsHost,
                    minimumFirstLegMm,
                    sink.Candidates,
                    ref stableOrder);
            }
            else
            {
                sink.VisitArea?.Invoke(area);
            }
            if (timing is not null)
            {
                timing.AreaDispatchTicks += Stopwatch.GetTimestamp() - areaDispatchTicks;
            }
        }
    }

    /// <summary>
    /// Returns the events unsorted; ProcessRegion sorts them. The capacity reserves two region
    /// ends, one slot per region vertex and, per selected source, a start, an end and one slot per
    /// ring vertex. For example, a 4-vertex region and one source with rings of 5 and 3 vertices
    /// give 2 + 4 + 2 + 8 = 16.
    /// </summary>
    private static List<SecondarySweepEvent> BuildBaseEvents(
        SecondarySearchRegionSide side,
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        IReadOnlyList<int> sourceIndices,
        bool outwardAlongT,
        int outwardSign,
        double innerCoord,
        double outerCoord)
    {
        var capacity = 2 + regionHost.Count;
        foreach (var sourceIndex in sourceIndices)
        {
            capacity += 2;
            foreach (var ring in sourcesHost[sourceIndex])
            {
                capacity += ring.Count;
            }
        }

        var events = new List<SecondarySweepEvent>(capacity)
        {
            new(side, 0d, innerCoord, SecondarySweepEventKind.RegionInner),
            new(side, OutwardDistance(innerCoord, outerCoord, outwardSign), outerCoord, SecondarySweepEventKind.RegionOuter),
        };

        // Region vertices are added with no source index, which separates them from source
        // vertices.
        AddVertexEvents(events, side, regionHost, outwardAlongT, outwardSign, innerCoord, outerCoord, sourceIndex: null);

        // A source whose outward extent cannot be found between innerCoord and outerCoord gets no
        // start, end or vertex events, so it never enters the active set.
        foreach (var sourceIndex in sourceIndices)
        {
            if (!TryGetSourceOutwardExtent(
                sourcesHost[sourceIndex],
                outwardAlongT,
                outwardSign,
                innerCoord,
                outerCoord,
                out var startCoord,
                out var endCoord))
            {
                continue;
            }

            events.Add(new SecondarySweepEvent(
                side,
                OutwardDistance(innerCoord, startCoord, outwardSign),
                startCoord,
                SecondarySweepEventKind.PolygonStart,
                sourceIndex));
            events.Add(new SecondarySweepEvent(
                side,
                OutwardDistance(innerCoord, endCoord, outwardSign),
                endCoord,
                SecondarySweepEventKind.PolygonEnd,
                sourceIndex));

            foreach (var ring in sourcesHost[sourceIndex])
            {
                AddVertexEvents(events, side, ring, outwardAlongT, outwardSign, innerCoord, outerCoord, sourceIndex);
            }
        }

        return events;
    }

    /// <summary>
    /// Keeps, in ascending order, the indices of sources whose ring bounds overlap the region's
    /// bounds within Tol, and leaves out any source whose bounds cannot be computed. This is a
    /// bounding-box test only, so a selected source may still never touch the region itself.
    /// </summary>
    private static IReadOnlyList<int> SelectSourcesForRegion(
        IReadOnlyList<Point2D> regionHost,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost)
    {
        var regionBounds = GetPolygonBounds(regionHost);
        var sourceIndices = new List<int>();
        for (var sourceIndex = 0; sourceIndex < sourcesHost.Count; sourceIndex++)
        {
            if (!TryGetRingsBounds(sourcesHost[sourceIndex], out var sourceBounds))
            {
                continue;
            }

            if (BoundsOverlap(
                (regionBounds.MinX, regionBounds.MinY, regionBounds.MaxX, regionBounds.MaxY),
                (sourceBounds.MinX, sourceBounds.MinY, sourceBounds.MaxX, sourceBounds.MaxY),
                Tol))
            {
                sourceIndices.Add(sourceIndex);
            }
        }

        return sourceIndices;
    }
}
