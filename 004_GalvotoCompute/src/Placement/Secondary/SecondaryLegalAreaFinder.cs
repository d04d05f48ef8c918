/*
 * Finds the areas where a secondary leader may legally sit. The inputs are the center-space
 * model's forbidden spaces, original polygons, host safe edges and exit offsets, which are first
 * mapped into the host inner rectangle's frame; each non-empty region is then swept. The Find
 * overloads build candidate centers immediately. The FindForPlacement overloads leave the
 * candidate list null and attach a candidate factory to the result instead. FindForPlacementLazy
 * builds no sweep tables at all and attaches a deadline-bounded area stream. Two diagnostic
 * helpers recompute the free intervals of one scan line straight from the boundaries.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// 次要引线：射线扫描顺序搜索——多段边界 + 无 HitExit + 有序空闲区间 in-space 探测。
/// <para>阶数 O(E·K·log N + M·A·C)：E 事件数（每边 ≤ 2N）、K 每扫描线命中数（K ≤ N）、N
/// 禁区重叠数、M 原始多边形数、A 合法面积点位数、C 候选数。网格 O(G²) 被替代；因每扫描线
/// 保留有序空闲区间直接产生候选，C 也远小于 6G。候选结果为搜索网格的无损闭包（完整性不变量）。</para>
/// </summary>
public static partial class SecondaryLegalAreaFinder
{
    /// <summary>
    /// Tolerance that is also the smallest minimum first leg ValidateMinimumFirstLeg accepts: 0.01
    /// passes, 0.009 throws.
    /// </summary>
    private const double Tol = 0.01;
    private const double ParallelDenomEpsilon = 1e-12;

    // 不允许跨 thread-pool work item 保留 finder-local 引用。
    [ThreadStatic] private static List<(double, SweepCrossing)>? DistinctCrossingScratch;
    /// <summary>
    /// Each scratch field is ThreadStatic, so every thread sees its own instance, which starts null
    /// on that thread.
    /// </summary>
    [ThreadStatic] private static List<double>? CrossingValuesScratch;
    [ThreadStatic]
    private static Dictionary<(long X, long Y), List<Point2D>>? AcceptedByCellScratch;
    [ThreadStatic]
    private static HashSet<Point2D>? SeenSampleScratch;
    [ThreadStatic]
    private static List<(double Start, double End)>? FreeAtBlockedScratch;
    [ThreadStatic]
    private static List<(double Start, double End)>? FreeAtRegionScratch;
    [ThreadStatic]
    private static List<(double Start, double End)>? ComplementScratch;
    [ThreadStatic]
    private static List<double>? FreeAtCrossingScratch;
    [ThreadStatic]
    private static List<(Point2D Point, SecondaryCandidateCenterKind Kind)>? CandidateSampleScratch;
    /// <summary>
    /// Eager search with the global default first-leg length, no visual frame and left/right
    /// attachment only; candidates are built during the sweep.
    /// </summary>
    public static SecondaryLegalAreaSearchResult Find(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges)
        => FindCore(
            model,
            hostSafeEdges,
            deferCandidateGeneration: false,
            GlobalPlacementSettings.Default.SecondaryLeaderMinimumFirstLegMm,
            visualFrame: null,
            LeaderAttachmentSides.LeftRightOnly);

    /// <summary>
    /// Same eager search as the simplest overload, but the caller picks which attachment sides
    /// resolve exit offsets.
    /// </summary>
    public static SecondaryLegalAreaSearchResult Find(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges,
        LeaderAttachmentSides attachmentSides)
        => FindCore(
            model,
            hostSafeEdges,
            deferCandidateGeneration: false,
            GlobalPlacementSettings.Default.SecondaryLeaderMinimumFirstLegMm,
            visualFrame: null,
            attachmentSides);

    /// <summary>
    /// The visual frame is used when resolving exit offsets and is also stored on the returned
    /// result.
    /// </summary>
    public static SecondaryLegalAreaSearchResult Find(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges,
        OverflowVisualFrame visualFrame,
        LeaderAttachmentSides attachmentSides)
        => FindCore(
            model,
            hostSafeEdges,
            deferCandidateGeneration: false,
            GlobalPlacementSettings.Default.SecondaryLeaderMinimumFirstLegMm,
            visualFrame,
            attachmentSides);

    /// <summary>
    /// Deferred search: no candidate list is built, the result's candidates are empty, and a
    /// CandidateFactory is attached instead.
    /// </summary>
    public static SecondaryLegalAreaSearchResult FindForPlacement(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges)
        => FindCore(
            model,
            hostSafeEdges,
            deferCandidateGeneration: true,
            GlobalPlacementSettings.Default.SecondaryLeaderMinimumFirstLegMm,
            visualFrame: null,
            LeaderAttachmentSides.LeftRightOnly);

    /// <summary>
    /// Deferred search with a caller-chosen first-leg length, which FindCore validates before any
    /// work starts.
    /// </summary>
    public static SecondaryLegalAreaSearchResult FindForPlacement(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges,
        double minimumFirstLegMm)
        => FindCore(
            model,
            hostSafeEdges,
            deferCandidateGeneration: true,
            minimumFirstLegMm,
            visualFrame: null,
            LeaderAttachmentSides.LeftRightOnly);

    /// <summary>
    /// Deferred search that also passes a visual frame for exit resolution; attachment stays
    /// left/right only.
    /// </summary>
    public static SecondaryLegalAreaSearchResult FindForPlacement(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges,
        double minimumFirstLegMm,
        OverflowVisualFrame visualFrame)
        => FindCore(
            model,
            hostSafeEdges,
            deferCandidateGeneration: true,
            minimumFirstLegMm,
            visualFrame,
            LeaderAttachmentSides.LeftRightOnly);

    /// <summary>
    /// Rejects NaN, both infinities and anything below Tol, so zero and negative lengths throw as
    /// well.
    /// </summary>
    private static void ValidateMinimumFirstLeg(double minimumFirstLegMm)
    {
        if (double.IsNaN(minimumFirstLegMm)
            || double.IsInfinity(minimumFirstLegMm)
            || minimumFirstLegMm < Tol)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumFirstLegMm),
                minimumFirstLegMm,
                $"Minimum first leg must be finite and at least {Tol} mm.");
        }
    }

    /// <summary>
    /// Shared body of the public Find and FindForPlacement overloads: validate, transform inputs to
    /// the host frame, sweep each region into a shared sink, sort the events, then wrap everything
    /// in a result.
    /// </summary>
    private static SecondaryLegalAreaSearchResult FindCore(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges,
        bool deferCandidateGeneration,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        Guard.ThrowIfNull(model);
        Guard.ThrowIfNull(hostSafeEdges);
        ValidateMinimumFirstLeg(minimumFirstLegMm);

        // Disposed when the method returns, so this timing covers input preparation, the sweep,
        // event sorting and result construction.
        using var totalScope = SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.search.total");

        var host = model.HostInnerRectangle;
        ExitOffsets exitOffsets;
        IReadOnlyList<IReadOnlyList<Point2D>>[] sourcesHost;
        HostOriginalPolygon[] originalPolyHost;
        HostOriginalPolygonIndex originalIndex;
        HostFrameEdge[] safeEdgesHost;
        using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.search.prepare-inputs"))
        {
            // Exits are resolved from the layout, frame and attachment sides first, then projected
            // into host coordinates so they match the transformed polygons.
            exitOffsets = ProjectExitsToHost(
                ResolveExitOffsets(model.Layout, visualFrame, attachmentSides),
                host);
            sourcesHost = model.SourceForbiddenSpaces
                .Select(s => TransformRings(s.UnionRings, host))
                .ToArray();
            originalPolyHost = model.OriginalForbiddenPolygons
                .Select(p => new HostOriginalPolygon(
                    TransformRing(p.Polygon, host)))
                .ToArray();
            // Built without buffers here, unlike the lazy path, which passes caller-supplied
            // buffers.
            originalIndex = new HostOriginalPolygonIndex(originalPolyHost, null);
            safeEdgesHost = hostSafeEdges.Select(e => new HostFrameEdge(ToHost(host, e.Start), ToHost(host, e.End))).ToArray();
        }

        // The message is passed as a delegate, so the string and the ring-edge sum are only
        // evaluated if the logger invokes it.
        SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
            $"SEARCH: sources={model.SourceForbiddenSpaces.Count} " +
            $"ring_edges={model.SourceForbiddenSpaces.Sum(s => s.UnionRings.Sum(r => r.Count))} " +
            $"safe_edges={safeEdgesHost.Length} " +
            $"original_polys={originalPolyHost.Length}");

        var events = new List<SecondarySweepEvent>();
        var slabs = new List<SecondarySweepSlab>();
        var areas = new List<SecondaryLegalArea>();
        // A null list makes the sink skip candidate collection; the deferred path relies on the
        // factory instead.
        var candidates = deferCandidateGeneration
            ? null
            : new List<SecondaryCandidateCenter>();
        var sink = new SearchSink(events, slabs, areas, candidates, null);
        // One crossing cache over all host-frame sources is shared by every region processed
        // below.
        var crossingCache = new SourceCrossingCache(sourcesHost);

        // 逐区域扫描
        int processed = 0;
        // The processed counter is passed by reference, so it keeps accumulating across regions
        // rather than restarting for each one.
        foreach (var region in model.Regions)
        {
            // Empty regions contribute no events, slabs or areas.
            if (region.IsEmpty) continue;
            ProcessRegion(
                region,
                host,
                sourcesHost,
                originalIndex,
                exitOffsets,
                safeEdgesHost,
                minimumFirstLegMm,
                sink,
                crossingCache,
                shouldStopRemaining: null,
                hasLeaderBound: null,
                ref processed);
        }

        // 事件按 (side, outward 距离, kind, source, host-frame outward 坐标) 升序排列
        var eventsArr = events
            .OrderBy(e => (int)e.Side)
            .ThenBy(e => e.OutwardDistanceMm)
            .ThenBy(e => (int)e.Kind)
            .ThenBy(e => e.SourceIndex ?? int.MinValue)
            .ThenBy(e => e.HostFrameOutwardCoord)
            .ToArray();

        // Candidates are ordered only when they were collected; otherwise the result gets an empty
        // array.
        var search = new SecondaryLegalAreaSearchResult(
            model,
            eventsArr,
            slabs,
            areas,
            candidates is null ? Array.Empty<SecondaryCandidateCenter>() : OrderCandidates(candidates),
            visualFrame);
        // The factory captures the host-frame exits, safe edges and polygon index built above, so
        // later candidate generation reuses them without transforming again.
        if (deferCandidateGeneration)
            search.CandidateFactory = CreateCandidateFactory(
                model,
                minimumFirstLegMm, exitOffsets, safeEdgesHost, originalIndex);
        return search;
    }

    /// <summary>
    /// Creates the complete result shell without materializing any sweep event.
    /// </summary>
    internal static SecondaryLegalAreaSearchResult FindForPlacementLazy(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SafeEdge> hostSafeEdges,
        double minimumFirstLegMm,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides,
        double streamedSearchTimeLimitMs = 5000,
        SecondarySearchBuffers? buffers = null)
    {
        // Performs the same validation as FindCore, plus a check on the time limit.
        Guard.ThrowIfNull(model);
        Guard.ThrowIfNull(hostSafeEdges);
        ValidateMinimumFirstLeg(minimumFirstLegMm);
        // The limit is checked before the deadline starts, so an invalid value throws without
        // starting the clock.
        SecondarySearchDeadline.ValidateLimit(
            streamedSearchTimeLimitMs,
            nameof(streamedSearchTimeLimitMs));

        // The lazy shell does not materialize the expensive full-sweep tables; the streamed sweep
        // stops at this deadline.
        var searchDeadline = SecondarySearchDeadline.StartingNow(streamedSearchTimeLimitMs);

        // The deadline is already running, so the input transforms below count against the
        // streamed time limit.
        var host = model.HostInnerRectangle;
        var exitOffsets = ProjectExitsToHost(
            ResolveExitOffsets(model.Layout, visualFrame, attachmentSides),
            host);
        var sourcesHost = model.SourceForbiddenSpaces
            .Select(s => TransformRings(s.UnionRings, host))
            .ToArray();
        var originalPolyHost = model.OriginalForbiddenPolygons
            .Select(p => new HostOriginalPolygon(
                TransformRing(p.Polygon, host)))
            .ToArray();
        // Caller-supplied buffers are passed on to the index and, below, to the area stream.
        var originalIndex = new HostOriginalPolygonIndex(originalPolyHost, buffers);
        var safeEdgesHost = hostSafeEdges.Select(e => new HostFrameEdge(ToHost(host, e.Start), ToHost(host, e.End))).ToArray();
        var crossingCache = new SourceCrossingCache(sourcesHost);

        // Every table in the shell is empty; areas come only from AreaStream and candidates only
        // from CandidateFactory.
        var result = new SecondaryLegalAreaSearchResult(
            model,
            Array.Empty<SecondarySweepEvent>(),
            Array.Empty<SecondarySweepSlab>(),
            Array.Empty<SecondaryLegalArea>(),
            Array.Empty<SecondaryCandidateCenter>(),
            visualFrame)
        {
            CandidateFactory = CreateCandidateFactory(
                model,
                minimumFirstLegMm, exitOffsets, safeEdgesHost, originalIndex)
        };
        // The stream receives the same host-frame inputs and crossing cache as the factory, plus
        // the deadline that bounds its sweep.
        result.AreaStream = CreateAreaStream(
            model,
            minimumFirstLegMm,
            safeEdgesHost,
            exitOffsets,
            sourcesHost,
            originalIndex,
            crossingCache,
            null,
            buffers,
            searchDeadline);
        return result;
    }

    // ================================= public static: rescan utility ==============

    /// <summary>
    /// <c>[诊断]</c> 对端点在单一扫描线上<b>从禁区边界算交线</b>，
    /// 返回边界 outward 坐标 hoffset 上的自由闭区间。独立于候选事件
    /// 管线：一次性直算诊断闭合。约定同 <see cref="SecondaryLegalAreaSearchResult.FreeIntervalsAt"/>。
    /// </summary>
    public static IReadOnlyList<(double, double)> RescanFreeIntervals(
        SecondaryCenterSpaceModel model,
        SecondarySearchRegionSide side,
        double hostFrameOutwardCoord)
    {
        // Diagnostic path that ignores the event pipeline and slices the geometry directly at one
        // outward coordinate.
        Guard.ThrowIfNull(model);
        var host = model.HostInnerRectangle;
        // The side's integer value indexes Regions, so the region list must be ordered to match
        // the side enum.
        var r = model.Regions[(int)side];
        if (r.IsEmpty) return Array.Empty<(double, double)>();
        // The side decides which axis the scan line runs along for both the region slice and the
        // source slices.
        var isHorizontal = IsOutwardAlongT(side);

        // An empty slice means the scan line misses the region, so nothing is free on it.
        var regionIv = SliceCrossIntervals(new[] { TransformRing(r.BoundaryPolygon, host) }, isHorizontal, hostFrameOutwardCoord);
        if (regionIv.Count == 0) return Array.Empty<(double, double)>();

        var blocked = new List<(double, double)>();
        // Every source forbidden space blocks here, whether or not it would be active in the
        // sweep.
        foreach (var s in model.SourceForbiddenSpaces)
        {
            var ringHost = TransformRings(s.UnionRings, host);
            blocked.AddRange(SliceCrossIntervals(ringHost, isHorizontal, hostFrameOutwardCoord));
        }

        // Blocked intervals are merged before being subtracted from the region's intervals, so
        // overlapping sources are handled once.
        return ComplementBlocked(regionIv, MergeIntervals(blocked));
    }

    /// <summary>
    /// <c>[诊断]</c> 用<b>指定活动集</b>在扫描线上直算自由区间。
    /// 约定同 <see cref="SecondaryLegalAreaSearchResult.FreeIntervalsAt"/>。
    /// </summary>
    public static IReadOnlyList<(double, double)> ActiveSetFreeIntervals(
        SecondaryCenterSpaceModel model,
        SecondarySearchRegionSide side,
        double hostFrameOutwardCoord,
        IReadOnlyList<int> activeSourceIndices)
    {
        // Same as RescanFreeIntervals, except that only the listed sources block the scan line.
        Guard.ThrowIfNull(model);
        Guard.ThrowIfNull(activeSourceIndices);
        var host = model.HostInnerRectangle;
        var r = model.Regions[(int)side];
        if (r.IsEmpty) return Array.Empty<(double, double)>();
        var isHorizontal = IsOutwardAlongT(side);

        var regionIv = SliceCrossIntervals(new[] { TransformRing(r.BoundaryPolygon, host) }, isHorizontal, hostFrameOutwardCoord);
        if (regionIv.Count == 0) return Array.Empty<(double, double)>();

        var blocked = new List<(double, double)>();
        foreach (var idx in activeSourceIndices)
        {
            // An index outside the source list throws instead of being skipped; duplicate indices
            // just add the same intervals again before the merge.
            if (idx < 0 || idx >= model.SourceForbiddenSpaces.Count)
                throw new ArgumentOutOfRangeException(nameof(activeSourceIndices), idx, "Active source index is outside the center-space source list.");
            var s = model.SourceForbiddenSpaces[idx];
            var ringHost = TransformRings(s.UnionRings, host);
            blocked.AddRange(SliceCrossIntervals(ringHost, isHorizontal, hostFrameOutwardCoord));
        }

        // The remainder is the region's coverage on this line minus the merged intervals of the
        // chosen sources.
        return ComplementBlocked(regionIv, MergeIntervals(blocked));
    }
}
