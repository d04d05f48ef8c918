/*
 * Binds each candidate of a SecondaryCandidateGroup to its rigid placement: rotation, readability
 * settings and a footprint relative to the group, with the group's overall relative bounds. The
 * constructor copies the member list, validates it against the source group, then exposes
 * read-only Members and a candidate ID list built from it.
 */
using System.Collections.ObjectModel;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// RelativeFootprint is measured from the group origin, so its exact-box center doubles as this
/// member's offset; a box centered at (2, -1) places the member 2 along x and -1 along y from the
/// group center.
/// </summary>
public sealed record SecondaryMemberLayout(
    PlacementCandidate Candidate,
    TagOrientation Orientation,
    double RotationRadians,
    double MeasurementRotationCorrectionRadians,
    bool SkipViewReadabilityFlip,
    TagReadableAngleMode ReadableAngleMode,
    TagFootprint2D RelativeFootprint,
    Vector2D MeasurementTagCenterToAnchorOffset)
{
    /// <summary>
    /// Offset from the relative group origin to this member's exact-box center.
    /// </summary>
    public Point2D CenterOffsetFromGroupCenter => RelativeFootprint.ExactBox.Center;
}

public sealed record SecondaryRigidLayout
{
    public SecondaryRigidLayout(
        SecondaryCandidateGroup sourceGroup,
        IReadOnlyList<SecondaryMemberLayout> members,
        TagFootprint2D relativeGroupBounds)
    {
        Guard.ThrowIfNull(sourceGroup);
        Guard.ThrowIfNull(members);

        // Members and MemberCandidateIds are both built from this array, so changes the caller
        // later makes to its own list do not reach either.
        var memberArray = members.ToArray();
        ValidateMembers(sourceGroup, memberArray);

        SourceGroup = sourceGroup;
        Members = new ReadOnlyCollection<SecondaryMemberLayout>(memberArray);
        // MemberCandidateIds is index-aligned with Members, so position i in both lists refers to
        // the same candidate.
        var memberCandidateIds = new string[memberArray.Length];
        for (var index = 0; index < memberArray.Length; index++)
            memberCandidateIds[index] = memberArray[index].Candidate.CandidateId;
        MemberCandidateIds = new ReadOnlyCollection<string>(memberCandidateIds);
        RelativeGroupBounds = relativeGroupBounds;
    }

    public SecondaryCandidateGroup SourceGroup { get; }

    public IReadOnlyList<SecondaryMemberLayout> Members { get; }

    public IReadOnlyList<string> MemberCandidateIds { get; }

    public TagFootprint2D RelativeGroupBounds { get; }

    private static void ValidateMembers(
        SecondaryCandidateGroup sourceGroup,
        IReadOnlyList<SecondaryMemberLayout> members)
    {
        // Checking counts first lets the loop below read sourceGroup.Candidates[index] for every
        // member without going out of range.
        if (members.Count != sourceGroup.Candidates.Count)
        {
            throw new ArgumentException(
                "Secondary rigid layout requires exactly one member per source candidate. " +
                $"expected={sourceGroup.Candidates.Count}, actual={members.Count}.",
                nameof(members));
        }

        for (var index = 0; index < members.Count; index++)
        {
            var member = members[index]
                ?? throw new ArgumentException(
                    "Secondary rigid layout members cannot contain null entries.",
                    nameof(members));
            var sourceCandidate = sourceGroup.Candidates[index];

            // Matching is per index and ordinal, so the same candidates in a different order, or
            // IDs differing only in case, are rejected.
            if (!string.Equals(
                    member.Candidate.CandidateId,
                    sourceCandidate.CandidateId,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Secondary rigid layout members must match source candidates in original order. " +
                    $"index={index}, expectedCandidateId={sourceCandidate.CandidateId}, " +
                    $"actualCandidateId={member.Candidate.CandidateId}.",
                    nameof(members));
            }

            // Every member must come from the group's own host element.
            if (member.Candidate.ElementId != sourceGroup.HostElementId)
            {
                throw new ArgumentException(
                    "Secondary rigid layout rejects members from a different host element. " +
                    $"hostElementId={sourceGroup.HostElementId}, " +
                    $"candidateId={member.Candidate.CandidateId}, " +
                    $"candidateElementId={member.Candidate.ElementId}.",
                    nameof(members));
            }
        }

        // Members already match source candidates position by position, so a duplicate here means
        // the source group itself repeats a candidate ID.
        if (members
                .Select(member => member.Candidate.CandidateId)
                .Distinct(StringComparer.Ordinal)
                .Count() != members.Count)
        {
            throw new ArgumentException(
                "Secondary rigid layout rejects duplicate member candidate IDs.",
                nameof(members));
        }
    }
}
