/*
 * Builds deferred forms of the secondary legal-area search. CreateCandidateFactory wraps
 * EmitCandidatesForArea so that one area's candidate centers are produced only when Generate is
 * called. CreateAreaStream wraps a walk over the model's regions that passes each area straight to
 * the caller's visitor. Both lambdas capture their host-frame inputs at creation and do no work
 * until they are invoked, and both pass stableOrder by ref so that candidate ordering keeps
 * counting up instead of restarting.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

public static partial class SecondaryLegalAreaFinder
{
    private static SecondaryCandidateFactory CreateCandidateFactory(
        SecondaryCenterSpaceModel model,
        double minimumFirstLegMm,
        ExitOffsets exitOffsets,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        HostOriginalPolygonIndex originalIndex)
        => new((SecondaryLegalArea area, Func<double, bool> shouldStopCandidate, ref int stableOrder) =>
        {
            // Each call returns a fresh list. stableOrder is passed by ref, so any advance made
            // inside is seen by the caller.
            var candidates = new List<SecondaryCandidateCenter>();
            EmitCandidatesForArea(
                area,
                exitOffsets,
                safeEdgesHost,
                model.HostInnerRectangle,
                originalIndex,
                minimumFirstLegMm,
                candidates,
                ref stableOrder,
                shouldStopCandidate);
            return candidates;
        });

    private static SecondaryLegalAreaStream CreateAreaStream(
        SecondaryCenterSpaceModel model,
        double minimumFirstLegMm,
        IReadOnlyList<HostFrameEdge> safeEdgesHost,
        ExitOffsets exitOffsets,
        IReadOnlyList<IReadOnlyList<IReadOnlyList<Point2D>>> sourcesHost,
        HostOriginalPolygonIndex originalIndex,
        SourceCrossingCache crossingCache,
        SearchTimingAccumulator? timing,
        SecondarySearchBuffers? buffers,
        SecondarySearchDeadline searchDeadline)
        => new((visitArea, shouldStopRemaining, hasLeaderBound) =>
        {
            // Areas go straight to the caller; nothing is kept, so the sink holds no lists.
            var sink = new SearchSink(null!, null!, null!, null!, visitArea);
            // Starts at zero on each stream invocation and carries across all regions of that
            // walk.
            var stableOrder = 0;
            var skipped = 0;
            var stopped = 0;
            var timedOut = false;
            foreach (var region in model.Regions)
            {
                // Empty regions are passed over without counting in any tally.
                if (region.IsEmpty) continue;
                var outcome = ProcessRegion(
                    region,
                    model.HostInnerRectangle,
                    sourcesHost,
                    originalIndex,
                    exitOffsets,
                    safeEdgesHost,
                    minimumFirstLegMm,
                    sink,
                    crossingCache,
                    shouldStopRemaining,
                    hasLeaderBound,
                    ref stableOrder,
                    timing,
                    () => searchDeadline.IsExpired);
                // Bound outcomes are only counted. A timeout ends the walk, leaves the later
                // regions unvisited and is flagged in the stats.
                if (outcome == RegionProcessOutcome.SkippedByBound) skipped++;
                else if (outcome == RegionProcessOutcome.StoppedByBound) stopped++;
                else if (outcome == RegionProcessOutcome.TimedOut)
                {
                    timedOut = true;
                    break;
                }
            }

            // The visit, event, slab and area counts come from the sink; the bound and timeout
            // tallies come from this loop.
            return new SecondaryLazySearchStats(
                sink.RegionsVisited, sink.EventCount, sink.SlabCount, sink.AreaCount, skipped, stopped, timedOut);
        });
}
