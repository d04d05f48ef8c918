using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Fail-closed predicates and helpers for selecting which already-owned leader curves may be cleaned up.
/// </summary>
public static class SecondaryOwnedCurveSelection
{
    /// <summary>
    /// Single source of truth: a curve may be removed through the ownership path only when ownership was validated.
    /// </summary>
    public static bool MayDeleteByOwnership(bool hasValidatedOwnershipMetadata) => hasValidatedOwnershipMetadata;

    /// <summary>
    /// Fail-closed: a detail curve may be removed only if ownership maps to a host in <paramref name="eligibleHostIds"/> and the expected view id.
    /// </summary>
    public static bool MayDeleteOwnedCurve(
        bool isDetailCurve,
        SecondaryLeaderOwnershipMetadata? ownership,
        long expectedViewId,
        IReadOnlyCollection<ElementKey> eligibleHostIds)
    {
        Guard.ThrowIfNull(eligibleHostIds);
        if (!isDetailCurve)
        {
            return false;
        }

        if (ownership is null)
        {
            return false;
        }

        if (ownership.ViewId != expectedViewId)
        {
            return false;
        }

        // A caller's HashSet is used as is, with its own comparer; any other collection is copied
        // once per call.
        HashSet<ElementKey> hostSet = eligibleHostIds as HashSet<ElementKey>
            ?? new HashSet<ElementKey>(eligibleHostIds);
        return hostSet.Contains(ownership.HostElementId);
    }

    /// <summary>
    /// Select concrete leader curve ids that are currently owned by an eligible host for the given view, deterministically in the order returned
    /// by the provider; each id is returned once. Use <see cref="FilterToStillOwned"/> after plan + re-validate.
    /// </summary>
    public static IReadOnlyList<long> SelectCurveElementIdsForEligibleHosts(
        IReadOnlyList<OwnedSecondaryLeaderCurve> ownedCurvesInView,
        IReadOnlyCollection<ElementKey> eligibleHostIds,
        long activeViewId)
    {
        Guard.ThrowIfNull(ownedCurvesInView);
        Guard.ThrowIfNull(eligibleHostIds);
        // Empty input returns before any entry is inspected, so a null ownership is not reported
        // then.
        if (ownedCurvesInView.Count == 0 || eligibleHostIds.Count == 0)
        {
            return Array.Empty<long>();
        }

        HashSet<ElementKey> hostSet = eligibleHostIds as HashSet<ElementKey>
            ?? new HashSet<ElementKey>(eligibleHostIds);
        List<long> ordered = new();
        HashSet<long> seenIds = new();
        foreach (OwnedSecondaryLeaderCurve entry in ownedCurvesInView)
        {
            // Ids of zero or less are not concrete leader runs and are skipped without checking
            // ownership.
            if (entry.CurveElementId <= 0)
            {
                continue;
            }

            // Unlike MayDeleteOwnedCurve, a null ownership here is a caller contract breach and
            // throws, but only for positive ids that reach this check.
            SecondaryLeaderOwnershipMetadata ownership = entry.Ownership
                ?? throw new ArgumentException("Owned curve entries require non-null ownership metadata.", nameof(ownedCurvesInView));
            if (ownership.ViewId != activeViewId)
            {
                continue;
            }

            if (!hostSet.Contains(ownership.HostElementId))
            {
                continue;
            }

            // Keeps the first occurrence so output order follows the provider; later duplicates
            // are dropped.
            if (seenIds.Add(entry.CurveElementId))
            {
                ordered.Add(entry.CurveElementId);
            }
        }

        return ordered;
    }

    /// <summary>
    /// Remove ids that are no longer part of the current owned set.
    /// </summary>
    public static IReadOnlyList<long> FilterToStillOwned(
        IReadOnlyList<long> plannedCurveElementIds,
        IReadOnlySet<long> currentlyOwnedCurveElementIds)
    {
        Guard.ThrowIfNull(plannedCurveElementIds);
        Guard.ThrowIfNull(currentlyOwnedCurveElementIds);
        if (plannedCurveElementIds.Count == 0)
        {
            return Array.Empty<long>();
        }

        // Distinct keeps first-seen order, so the plan's order survives re-validation;
        // non-positive ids are dropped.
        return plannedCurveElementIds
            .Where(id => id > 0 && currentlyOwnedCurveElementIds.Contains(id))
            .Distinct()
            .ToList();
    }
}
