using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// Plans pipe leaders for a whole batch with a regret repair pass.
/// </summary>
/// <remarks>
/// <para>
/// Placing one tag on a canvas that already holds the others is not the same problem as placing it
/// alone — the others' tag boxes and leader runs are obstacles — and a greedy pass that places each
/// tag against whatever is already down can leave one tag in a bad spot that a different order
/// would have avoided. Two tags each camped on the other's best spot is the case the repair pass
/// exists for.
/// </para>
/// <para>
/// The algorithm: every tag is first placed alone on a clean canvas, which yields the regret
/// baseline. The tags that succeeded alone are then placed for real into a fresh collision set,
/// most constrained first. Finally a local search runs: for the unplaced tags and those whose
/// regret exceeds the threshold, worst first, it removes the tag together with one obstructing
/// placed neighbour at a time, re-places the stuck tag first and then the neighbour against it —
/// keeping the swap only when the pair's combined score falls. It repeats for a bounded number of
/// rounds and stops at the first round that improves nothing.
/// </para>
/// </remarks>
public static class PipeLeaderPlacementPlanner
{
    /// <summary>
    /// Places every request, most-constrained tag first, and repairs the batch at the end.
    /// </summary>
    /// <param name="requests">The tags to place.</param>
    /// <param name="obstacles">Everything a tag box or leader run may not overlap.</param>
    /// <param name="settings">The legality distances — clearances and crop margin.</param>
    /// <param name="searchSettings">The placement search: grid, weights, crop boundary.</param>
    /// <param name="planSettings">Batch planning — repair rounds, regret threshold, failure cost. Null for defaults.</param>
    /// <param name="reportProgress">
    /// When true the pass feeds the placement progress display: it opens a survey step over the
    /// standalone placements, then a second step advancing once per tag actually placed in the
    /// batch plan, and reports bundle progress. Callers that drive their own survey step pass
    /// false.
    /// </param>
    public static IReadOnlyList<PipeLeaderPlanEntry> PlaceAll(
        IReadOnlyList<PipeLeaderRequest> requests,
        SpatialIndex obstacles,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings,
        PipeLeaderPlanSettings? planSettings = null,
        bool reportProgress = true)
    {
        // An empty request list gives an empty plan, because every pass and the repair loop then
        // have nothing to visit.
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(obstacles);

        var plan = planSettings ?? PipeLeaderPlanSettings.Default;

        // Pass 1: every tag alone on a clean canvas. This is the regret baseline and the source of
        // the order in which the batch is placed afterwards.
        var combs = new PipeLeaderPlacedCombs();
        // Index-aligned with requests. Each entry's Key is its index, so alone[entry.Key] and
        // entries[key] address the same tag.
        var alone = new List<PipeLeaderPlacement>(requests.Count);
        if (reportProgress)
        {
            AutoTagLiveProgress.BeginPipeLeaderSurvey(requests.Count);
        }

        foreach (var request in requests)
        {
            // Honour the cancel button between tags, not only between bundles.
            AutoTagLiveProgress.ThrowIfCancelRequested();
            if (reportProgress)
            {
                AutoTagLiveProgress.ReportBundleStarted();
            }

            // The collision set is still empty here, so each tag competes only with the fixed
            // obstacles and never with another tag.
            var placement = PipeLeaderPlacementSearch.Find(request, obstacles, combs, settings, searchSettings);
            alone.Add(placement);
        }

        // Regret stays 0 until Place runs. A tag that fails alone keeps its failed standalone
        // placement and an infinite AloneCost.
        var entries = requests
            .Select((request, index) => new PipeLeaderPlanEntry(index, request)
            {
                Placement = alone[index],
                AloneCost = alone[index].Cost,
            })
            .ToList();

        // Pass 2: place for real on a fresh collision set, most constrained first (tags that
        // failed alone stay out — only real placements join the collision set).
        combs = new PipeLeaderPlacedCombs();
        // Materialized once, so the progress step count matches the loop exactly.
        var order = PlacementOrder(entries, alone).ToList();
        if (reportProgress)
        {
            AutoTagLiveProgress.BeginPipeLeaderPlacement(order.Count);
        }

        foreach (var key in order)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            if (reportProgress)
            {
                AutoTagLiveProgress.ReportBundleStarted();
            }

            // Later tags see every earlier success as an obstacle, so the order set by
            // PlacementOrder changes the outcome.
            Place(entries, key, obstacles, combs, settings, searchSettings);
        }

        AutoTagLiveProgress.ThrowIfCancelRequested();
        Repair(entries, alone, obstacles, combs, settings, searchSettings, plan);
        AutoTagLiveProgress.ThrowIfCancelRequested();
        return entries;
    }

    /// <summary>
    /// Orders the tags for the real batch pass — most constrained first.
    /// </summary>
    /// <remarks>
    /// A greedy pass placing the loosest tags first leaves the tight ones boxed in by the ones
    /// down before them: the loose tags have legal spots to choose from and could have yielded,
    /// the tight ones have none. The legal-spot count found alone ranks what a tag can still do,
    /// so the tags with the fewest go first. Only tags that succeeded alone take part; the alone
    /// cost breaks ties, highest first, and the key makes the whole thing deterministic.
    /// </remarks>
    private static IEnumerable<int> PlacementOrder(List<PipeLeaderPlanEntry> entries, List<PipeLeaderPlacement> alone)
    {
        // Tags with 3 legal spots go before tags with 10. Among equal counts, an alone cost of 12
        // goes before 5.
        return entries
            .Where(entry => alone[entry.Key].Succeeded)
            .OrderBy(entry => alone[entry.Key].LegalSpotCount)
            .ThenByDescending(entry => alone[entry.Key].Cost)
            .ThenBy(entry => entry.Key)
            .Select(entry => entry.Key);
    }

    private static PipeLeaderPlacement Place(
        List<PipeLeaderPlanEntry> entries,
        int key,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings)
    {
        // Valid because Key is the entry's list index.
        var entry = entries[key];
        var placement = PipeLeaderPlacementSearch.Find(entry.Request, obstacles, combs, settings, searchSettings);
        entry.Placement = placement;
        // Regret example: an alone cost of 4 and a batch cost of 9 give a regret of 5. A failed
        // placement or an infinite baseline records 0.
        entry.Regret = placement.Succeeded && !double.IsInfinity(entry.AloneCost)
            ? placement.Cost - entry.AloneCost
            : 0d;

        // A failed placement never enters the collision set, so it obstructs no later tag.
        if (placement.Succeeded)
        {
            combs.Add(PipeLeaderPlacementSearch.ToPlacedComb(key, placement.Layout, searchSettings));
        }

        return placement;
    }

    private static void Repair(
        List<PipeLeaderPlanEntry> entries,
        List<PipeLeaderPlacement> alone,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings,
        PipeLeaderPlanSettings plan)
    {
        // Each round accepts at most one swap, so RepairRounds caps the total number of accepted
        // swaps. Zero skips the repair entirely.
        for (var round = 0; round < plan.RepairRounds; round++)
        {
            // A repair round replaces and re-places tags; the cancel button must land between them.
            AutoTagLiveProgress.ThrowIfCancelRequested();
            var improved = false;
            // Rebuilt every round, because an accepted swap changes the placements and regrets the
            // ranking depends on.
            foreach (var key in WorstFirst(entries, alone, plan))
            {
                AutoTagLiveProgress.ThrowIfCancelRequested();
                if (TryRehouse(entries, alone, key, obstacles, combs, settings, searchSettings, plan))
                {
                    improved = true;
                    // After one accepted swap the remaining list is stale, so the next round ranks
                    // again.
                    break;
                }
            }

            if (!improved)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Unplaced tags sort as double.MaxValue and so come before any placed tag, however high its
    /// regret.
    /// </summary>
    private static IReadOnlyList<int> WorstFirst(
        List<PipeLeaderPlanEntry> entries,
        List<PipeLeaderPlacement> alone,
        PipeLeaderPlanSettings plan)
    {
        // A tag nobody could place alone is infeasible regardless of order — rehousing cannot fix
        // it and would only waste a round, so it is excluded from the search entirely.
        return entries
            .Where(entry => alone[entry.Key].Succeeded)
            .Where(entry => !entry.Placement.Succeeded || entry.Regret > plan.RegretThreshold)
            .OrderByDescending(entry => entry.Placement.Succeeded ? entry.Regret : double.MaxValue)
            .ThenBy(entry => entry.Key)
            .Select(entry => entry.Key)
            .ToList();
    }

    private static bool TryRehouse(
        List<PipeLeaderPlanEntry> entries,
        List<PipeLeaderPlacement> alone,
        int stuckKey,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings,
        PipeLeaderPlanSettings plan)
    {
        // The stuck tag's standalone layout is safe to use: WorstFirst only yields tags that
        // succeeded alone.
        var aloneComb = PipeLeaderPlacementSearch.ToPlacedComb(stuckKey, alone[stuckKey].Layout, searchSettings);

        // The tags sitting where the stuck one wants to go are the obstruction; moving one of them
        // is what unblocks it. Only placed neighbours are candidates — an unplaced tag has nothing
        // to lose.
        var neighbours = aloneComb.TagBoxes.Concat(aloneComb.LeaderRuns)
            .SelectMany(combs.Overlapping)
            .Where(comb => comb.Key != stuckKey)
            .Select(comb => comb.Key)
            .Distinct()
            .Take(plan.MaxNeighboursMoved)
            .ToList();

        foreach (var neighbourKey in neighbours)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            var stuckComb = combs.Find(stuckKey);
            var neighbourComb = combs.Find(neighbourKey);
            var stuckBefore = entries[stuckKey].Placement;
            var neighbourBefore = entries[neighbourKey].Placement;
            var stuckRegretBefore = entries[stuckKey].Regret;
            var neighbourRegretBefore = entries[neighbourKey].Regret;
            var costBefore = Score(stuckBefore, plan) + Score(neighbourBefore, plan);

            // Both tags leave the collision set before either is re-placed, so the stuck tag can
            // take the neighbour's old spot.
            combs.Remove(stuckKey);
            combs.Remove(neighbourKey);

            // The stuck tag goes first this time — that ordering difference is the whole point.
            var stuckAfter = Place(entries, stuckKey, obstacles, combs, settings, searchSettings);
            AutoTagLiveProgress.ThrowIfCancelRequested();
            var neighbourAfter = Place(entries, neighbourKey, obstacles, combs, settings, searchSettings);

            // The comparison is strict, so an equal-cost swap is rolled back rather than counted
            // as an improvement.
            if (Score(stuckAfter, plan) + Score(neighbourAfter, plan) < costBefore)
            {
                return true;
            }

            // The swap did not pay for itself — restore both tags exactly as they were, in the
            // collision set as well as in the plan, so the next candidate sees a true baseline.
            combs.Remove(stuckKey);
            combs.Remove(neighbourKey);
            // The stuck tag may have had no comb because it was unplaced. In that case nothing is
            // put back for it.
            if (stuckComb != null)
            {
                combs.Add(stuckComb);
            }

            if (neighbourComb != null)
            {
                combs.Add(neighbourComb);
            }

            // The saved placement objects are reinstated instead of searching again, so the plan
            // matches the collision set just restored.
            Restore(entries, stuckKey, stuckBefore, stuckRegretBefore);
            Restore(entries, neighbourKey, neighbourBefore, neighbourRegretBefore);
        }

        return false;
    }

    private static void Restore(
        List<PipeLeaderPlanEntry> entries,
        int key,
        PipeLeaderPlacement placement,
        double regret)
    {
        entries[key].Placement = placement;
        entries[key].Regret = regret;
    }

    /// <summary>
    /// A failed placement costs <see cref="PipeLeaderPlanSettings.FailureCost"/>, so any successful
    /// swap beats it — an unplaced tag is the worst outcome the plan can produce.
    /// </summary>
    private static double Score(PipeLeaderPlacement placement, PipeLeaderPlanSettings plan) =>
        placement.Succeeded ? placement.Cost : plan.FailureCost;
}
