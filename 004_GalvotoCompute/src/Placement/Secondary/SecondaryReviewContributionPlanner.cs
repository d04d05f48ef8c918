using Galvoto.Compute.Elements;
using Galvoto.Compute.Review;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Host-free projection of a member Secondary candidate onto the cross-host
/// review set. The Secondary placement core stays inside
/// `Galvoto.Compute` and must not depend on host types, so the leader-intersection
/// review signal is emitted as plain `long` element IDs and pre-resolved
/// `ElementKey` values.
/// </summary>
public sealed record SecondaryLeaderReviewContribution(
    bool RequiresLeaderIntersectionReview,
    IReadOnlyList<long> LeaderedTagElementIds,
    IReadOnlyList<ElementKey> IntersectedTagElementIds);

/// <summary>
/// Pure planner that bridges the Secondary boundary-reposition result back into
/// the review pipeline. It consumes the existing intersection list plus the
/// leader and candidate-to-tag mapping the host already resolved, and emits a
/// host-free contribution.
/// </summary>
public static class SecondaryReviewContributionPlanner
{
    /// <summary>
    /// Decides whether a boundary-repositioned member tag still raises the
    /// existing leader-intersection signal. The decision is delegated to the
    /// pre-existing <see cref="SecondaryLeaderReviewClassifier"/> so Secondary
    /// and Primary share one bit. The leadered tag identity and intersected tag
    /// identities are emitted together.
    ///
    /// When the tag did not raise the signal, the returned contribution
    /// advertises no requirement and carries empty ID lists.
    /// </summary>
    /// <param name="intersections">
    /// Leader-tag intersections already computed by the existing validation
    /// implementation. Passed through unchanged so the planner stays host-free
    /// and configuration-free.
    /// </param>
    /// <param name="leaderedTagElementId">
    /// Raw host element ID of the leadered tag. Only positive values are
    /// emitted. Accepted as a raw long because the Secondary planning layer
    /// must not depend on host-specific identity types. <c>null</c> is allowed
    /// when the host has no leadered tag (e.g. a tag without a leader).
    /// </param>
    /// <param name="candidateIdToTagElementId">
    /// Optional <c>candidateId → tagElementId</c> mapping. Values are raw host
    /// element IDs for the same reason as <paramref name="leaderedTagElementId" />.
    /// Matching is done by <see cref="SecondaryLeaderReviewClassifier"/>.
    /// </param>
    public static SecondaryLeaderReviewContribution PlanLeaderIntersectionReview(
        IReadOnlyList<SecondaryLeaderIntersectionMark> intersections,
        long? leaderedTagElementId,
        IReadOnlyDictionary<string, long>? candidateIdToTagElementId = null)
    {
        // A null list fails here, before the classifier sees it.
        Guard.ThrowIfNull(intersections);

        // The classifier decides first; when it reports no review, neither the leadered ID nor the
        // candidate mapping is read, and both lists come back empty.
        if (!SecondaryLeaderReviewClassifier.RequiresReviewForTagIntersection(intersections))
        {
            return new SecondaryLeaderReviewContribution(
                RequiresLeaderIntersectionReview: false,
                LeaderedTagElementIds: Array.Empty<long>(),
                IntersectedTagElementIds: Array.Empty<ElementKey>());
        }

        // A null, zero or negative ID gives an empty list, so a contribution can require review
        // while naming no leadered tag. For example, 0 yields an empty list and 42 yields [42].
        var leaderedIds = (leaderedTagElementId.HasValue && leaderedTagElementId.Value > 0)
            ? new[] { leaderedTagElementId.Value }
            : Array.Empty<long>();

        // The optional mapping is forwarded as received, including null; this planner does no
        // candidate matching itself.
        var intersectedIds = SecondaryLeaderReviewClassifier.CollectIntersectedTagElementIds(
            intersections,
            candidateIdToTagElementId);

        return new SecondaryLeaderReviewContribution(
            RequiresLeaderIntersectionReview: true,
            LeaderedTagElementIds: leaderedIds,
            IntersectedTagElementIds: intersectedIds);
    }

    /// <summary>
    /// Materialises a host-free `TaggingReviewNavigationTarget` for a single
    /// member's leader-intersection review from a contribution plus a
    /// caller-chosen host element.
    /// </summary>
    public static TaggingReviewNavigationTarget BuildLeaderReviewNavigationTarget(
        ElementKey hostElementId,
        long? memberTagElementId,
        SecondaryLeaderReviewContribution contribution)
    {
        // Only the contribution is null-checked. The member tag ID is forwarded as given, without
        // the positive-value filter applied to the leadered ID, and the ID lists are taken from
        // the contribution unchanged.
        Guard.ThrowIfNull(contribution);

        return new TaggingReviewNavigationTarget(
            HostElementId: hostElementId,
            TagElementId: memberTagElementId,
            LeaderedTagElementIds: contribution.LeaderedTagElementIds,
            IntersectedTagElementIds: contribution.IntersectedTagElementIds);
    }
}
