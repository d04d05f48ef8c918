namespace Galvoto.Compute.Placement.Secondary;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Immutable result for one exact move-only secondary group plan. A successful result contains only complete source-group prefix placements.
/// No secondary group pack binary and no visibility, publication, rollback, diagnostics stream, send gate, frame, or finishing-command branch belongs here.
/// </summary>
public sealed class SecondaryGroupPlacementResult
{
    /// <summary>
    /// Only the two factories call this, and it does no checks of its own. Every invariant on a
    /// result comes from CreateFailure or CreateSuccess.
    /// </summary>
    private SecondaryGroupPlacementResult(
        bool isSuccess,
        SecondaryCandidateGroup group,
        IReadOnlyList<PlacedTag> placedMembers,
        SecondaryCustomLeaderRoute? leaderRoute,
        SecondaryLeaderOwner? leaderOwner,
        IReadOnlyList<SecondaryLeaderIntersectionMark> leaderIntersections)
    {
        IsSuccess = isSuccess;
        Group = group;
        PlacedMembers = placedMembers;
        LeaderRoute = leaderRoute;
        LeaderOwner = leaderOwner;
        LeaderIntersections = leaderIntersections;
    }

    /// <summary>
    /// Whether recursion covered the complete original group rather than a shorter prefix.
    /// </summary>
    public bool IsSuccess { get; }

    /// <summary>
    /// Immutable original group supplied to the exact plan. Its element and candidate order remain unchanged.
    /// </summary>
    public SecondaryCandidateGroup Group { get; }

    /// <summary>
    /// Original-order placed members. Empty for failure; otherwise exactly one entry per source candidate, in source order, with no reordering or candidate swapping.
    /// </summary>
    public IReadOnlyList<PlacedTag> PlacedMembers { get; }

    /// <summary>
    /// Final successful custom Top/Bottom/Left/Right group leader route. Failure exposes no route.
    /// </summary>
    public SecondaryCustomLeaderRoute? LeaderRoute { get; }

    /// <summary>
    /// Explicit owner that the future complete move plan must serialize to the removed native group leader stream. Failure exposes no owner.
    /// </summary>
    public SecondaryLeaderOwner? LeaderOwner { get; }

    /// <summary>
    /// Immutable final tag/element intersections for the successful group route. Failure and empty final-route intersections expose an empty collection.
    /// </summary>
    public IReadOnlyList<SecondaryLeaderIntersectionMark> LeaderIntersections { get; }

    /// <summary>
    /// Creates an all-or-none failure. This exact-group plan uses only final group members and a final group leader as its outcome.
    /// </summary>
    public static SecondaryGroupPlacementResult CreateFailure(SecondaryCandidateGroup group)
    {
        Guard.ThrowIfNull(group, nameof(group));
        return new SecondaryGroupPlacementResult(
            false,
            group,
            Array.Empty<PlacedTag>(),
            null,
            null,
            Array.Empty<SecondaryLeaderIntersectionMark>());
    }

    /// <summary>
    /// Creates a complete success result from ordered final placed members, one final leader owner, the accepted route, and read-only route intersection diagnostics.
    /// </summary>
    public static SecondaryGroupPlacementResult CreateSuccess(
        SecondaryCandidateGroup group,
        IReadOnlyList<PlacedTag> placedMembers,
        SecondaryCustomLeaderRoute leaderRoute,
        SecondaryLeaderOwner leaderOwner,
        IReadOnlyList<SecondaryLeaderIntersectionMark>? leaderIntersections = null)
    {
        Guard.ThrowIfNull(group, nameof(group));
        Guard.ThrowIfNull(placedMembers, nameof(placedMembers));
        Guard.ThrowIfNull(leaderRoute, nameof(leaderRoute));
        Guard.ThrowIfNull(leaderOwner, nameof(leaderOwner));

        // Snapshots the caller's lists before validating, so later changes to those lists cannot
        // reach a validated result.
        PlacedTag[] members = placedMembers.ToArray();
        // A null intersection list becomes an empty one, so consumers never see null.
        SecondaryLeaderIntersectionMark[] intersections = leaderIntersections == null
            ? Array.Empty<SecondaryLeaderIntersectionMark>()
            : leaderIntersections.ToArray();
        // Order matters. Member count, order and host are checked first, then the owner against
        // the group, then the leader rule. Any violation throws ArgumentException rather than
        // returning a failure result. An empty group always throws, because the owner ID cannot be
        // in an empty list.
        ValidateAllOrNoneMembers(group, members);
        ValidateLeaderOwner(group, leaderOwner);
        ValidateExactlyOneLeader(members, leaderOwner);

        // The wrapped arrays are private copies, so nothing outside the result holds a mutable
        // reference to them.
        return new SecondaryGroupPlacementResult(
            true,
            group,
            new System.Collections.ObjectModel.ReadOnlyCollection<PlacedTag>(members),
            leaderRoute,
            leaderOwner,
            new System.Collections.ObjectModel.ReadOnlyCollection<SecondaryLeaderIntersectionMark>(intersections));
    }

    /// <summary>
    /// Rules: same count as the source candidates, member i has exactly candidate ID i (ordinal,
    /// case-sensitive), and every member is on the group's host element.
    /// </summary>
    private static void ValidateAllOrNoneMembers(
        SecondaryCandidateGroup group,
        IReadOnlyList<PlacedTag> placedMembers)
    {
        if (placedMembers.Count != group.Candidates.Count)
        {
            throw new ArgumentException(
                "Secondary group success requires every source candidate as a placed member. " +
                $"expected={group.Candidates.Count}, actual={placedMembers.Count}.",
                nameof(placedMembers));
        }

        IReadOnlyList<string> sourceIds = group.CandidateIds;
        for (int i = 0; i < placedMembers.Count; ++i)
        {
            // Declared nullable because a caller's list can still hold null entries despite its
            // element type.
            PlacedTag? member = placedMembers[i];
            if (member is null)
            {
                throw new ArgumentException("Secondary group success rejects null placed members.", nameof(placedMembers));
            }

            if (!string.Equals(member.CandidateId, sourceIds[i], StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Secondary group success requires placed members in original candidate order with the same candidate IDs as the source group.",
                    nameof(placedMembers));
            }

            if (member.ElementId != group.HostElementId)
            {
                throw new ArgumentException(
                    "Secondary group success rejects members from a different host element.",
                    nameof(placedMembers));
            }
        }
    }

    /// <summary>
    /// Rules: only the owner has a leader, and it must have a touch point; its elbow point may be
    /// null. Non-owners carry no leader, touch point or elbow point.
    /// </summary>
    private static void ValidateExactlyOneLeader(
        IReadOnlyList<PlacedTag> placedMembers,
        SecondaryLeaderOwner leaderOwner)
    {
        int leaderCount = 0;
        foreach (PlacedTag member in placedMembers)
        {
            bool isOwner = string.Equals(
                member.CandidateId,
                leaderOwner.OwnerCandidateId,
                StringComparison.Ordinal);

            if (!member.HasLeader)
            {
                if (isOwner)
                {
                    throw new ArgumentException(
                        "The secondary leader owner must carry the native leader. " +
                        $"ownerCandidateId={leaderOwner.OwnerCandidateId}.",
                        nameof(placedMembers));
                }

                if (member.LeaderTouchPoint != null || member.LeaderElbowPoint != null)
                {
                    throw new ArgumentException(
                        "Secondary members without a leader must not carry leader geometry. " +
                        $"candidateId={member.CandidateId}.",
                        nameof(placedMembers));
                }

                continue;
            }

            ++leaderCount;
            if (!isOwner)
            {
                throw new ArgumentException(
                    "Only the secondary leader owner may carry the native leader. " +
                    $"candidateId={member.CandidateId}, ownerCandidateId={leaderOwner.OwnerCandidateId}.",
                    nameof(placedMembers));
            }

            if (member.LeaderTouchPoint == null)
            {
                throw new ArgumentException(
                    "The leadered secondary member requires a leader end point. " +
                    $"candidateId={member.CandidateId}.",
                    nameof(placedMembers));
            }
        }

        // Earlier checks already put the owner among the members. This count catches an owner ID
        // that appears on more than one leadered member.
        if (leaderCount != 1)
        {
            throw new ArgumentException(
                "A successful secondary group requires exactly one member with a native leader. " +
                $"actual={leaderCount}.",
                nameof(placedMembers));
        }
    }

    private static void ValidateLeaderOwner(
        SecondaryCandidateGroup group,
        SecondaryLeaderOwner leaderOwner)
    {
        IReadOnlyList<string> sourceIds = group.CandidateIds;
        // The count comparison short-circuits before the element-by-element ordinal comparison.
        if (leaderOwner.GroupCandidateIds.Count != sourceIds.Count
            || !sourceIds.SequenceEqual(
                leaderOwner.GroupCandidateIds,
                StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Leader owner must list every group candidate ID in original order.",
                nameof(leaderOwner));
        }

        if (!sourceIds.Contains(leaderOwner.OwnerCandidateId, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Leader owner candidate must belong to the secondary group. " +
                $"ownerCandidateId={leaderOwner.OwnerCandidateId}.",
                nameof(leaderOwner));
        }
    }
}
