/*
 * Counts how a committed layout differs from the suggested one. Only sites of StandardPresolved
 * origin that have an initial placement count as suggested, and the first site wins for each
 * SiteId. A placement whose SiteId matches a suggestion counts once as kept or edited, and
 * separately into moved, rotated and leader-changed, which can overlap. The lane and by-hand
 * counts come from PlacedBy over every placement.
 */
using Galvoto.Compute.Emz;

namespace Galvoto.Revit.Emz;

/// <summary>How the user's committed layout relates to what the session suggested: placements by lane or by hand, and
/// which suggested standard placements were kept, moved, turned or given another leader.</summary>
internal sealed record EmzLayoutEditCounts(
    int Lanes,
    int ByLane,
    int EditedFromLane,
    int ByHand,
    int StandardAsSuggested,
    int StandardEdited,
    int StandardMoved,
    int StandardRotated,
    int StandardLeaderChanged);

internal static class EmzLayoutEdits
{
    /// <summary>A point moved less than this (paper mm) counts as kept.</summary>
    private const double MoveToleranceMm = 0.01;
    /// <summary>
    /// Radians; the two angles are compared as a plain difference.
    /// </summary>
    private const double AngleToleranceRad = 1e-4;

    public static EmzLayoutEditCounts Count(IReadOnlyList<EmzSite> sites, EmzCommitPlan plan)
    {
        var suggested = sites
            .Where(site => site.Origin == EmzSiteOrigin.StandardPresolved && site.InitialPlacement is not null)
            .GroupBy(site => site.SiteId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().InitialPlacement!, StringComparer.Ordinal);
        int asSuggested = 0, edited = 0, moved = 0, rotated = 0, leaderChanged = 0;
        foreach (var placement in plan.Placed)
        {
            // Placements with no suggested counterpart only enter the PlacedBy counts.
            if (!suggested.TryGetValue(placement.SiteId, out var initial))
                continue;
            var wasMoved = !Same(placement.Center, initial.Center);
            var wasRotated = Math.Abs(placement.AngleRad - initial.AngleRad) > AngleToleranceRad;
            // A leader counts as changed when it was added or removed, or, when both have one,
            // when its touch or elbow point moved.
            var leaderWasChanged = placement.HasLeader != initial.HasLeader
                || placement.HasLeader && (!Same(placement.LeaderTouch, initial.LeaderTouch) || !Same(placement.LeaderElbow, initial.LeaderElbow));
            if (wasMoved) moved++;
            if (wasRotated) rotated++;
            if (leaderWasChanged) leaderChanged++;
            // A placement that was both moved and rotated adds one to edited but one to each of
            // moved and rotated.
            if (wasMoved || wasRotated || leaderWasChanged) edited++;
            else asSuggested++;
        }

        return new EmzLayoutEditCounts(
            plan.LaneCount,
            plan.Placed.Count(placement => placement.PlacedBy == EmzPlacedBy.Lane),
            plan.Placed.Count(placement => placement.PlacedBy == EmzPlacedBy.LaneEdited),
            plan.Placed.Count(placement => placement.PlacedBy == EmzPlacedBy.User),
            asSuggested, edited, moved, rotated, leaderChanged);
    }

    /// <summary>
    /// Two nulls match and one null differs; otherwise each axis must agree within 0.01 mm. For
    /// example, (10, 5) against (10.005, 5.02) differs in Y and counts as moved.
    /// </summary>
    private static bool Same(EmzPoint? a, EmzPoint? b) =>
        a is null || b is null
            ? a is null && b is null
            : Math.Abs(a.Value.X - b.Value.X) <= MoveToleranceMm && Math.Abs(a.Value.Y - b.Value.Y) <= MoveToleranceMm;
}
