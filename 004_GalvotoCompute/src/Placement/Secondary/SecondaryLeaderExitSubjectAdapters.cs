/*
 * Builds the LeaderExitSubject that SecondaryLeaderExitGeometry consumes, either from a whole
 * rigid layout or from one member, copying each member's reading-axis fields into a
 * TagReadingAxisSource.
 */
namespace Galvoto.Compute.Placement.Secondary;

using System.Collections.Generic;

#nullable enable

/// <summary>
/// Projects rigid layouts and posture-specific member layouts onto explicit posture-neutral caller authority so exit geometry never stores interchangeable constituent inputs.
/// </summary>
internal static class SecondaryLeaderExitSubjectAdapters
{
    /// <summary>
    /// Group subject: the relative group box plus one reading axis per member, in member order,
    /// with no join offset, so the exits are not shifted from the box.
    /// </summary>
    internal static LeaderExitSubject ToExitSubject(this SecondaryRigidLayout layout)
    {
        Guard.ThrowIfNull(layout, nameof(layout));
        List<TagReadingAxisSource> axes = new(layout.Members.Count);
        foreach (SecondaryMemberLayout member in layout.Members)
        {
            axes.Add(ToReadingAxisSource(member));
        }

        return new LeaderExitSubject(
            Bounds: layout.RelativeGroupBounds.ExactBox,
            ReadingAxes: axes);
    }

    /// <summary>
    /// Member subject: its own footprint, exactly one reading axis, and the candidate's measured
    /// join offset, which Resolve reads together with ReadingAxes[0].
    /// </summary>
    internal static LeaderExitSubject ToExitSubject(this SecondaryMemberLayout member)
    {
        Guard.ThrowIfNull(member, nameof(member));
        return new LeaderExitSubject(
            Bounds: member.RelativeFootprint.ExactBox,
            ReadingAxes: [ToReadingAxisSource(member)],
            MeasuredJoinOffset: member.Candidate.MeasurementTagCenterToLeaderAttachOffset);
    }

    /// <summary>
    /// Copies the five reading fields unchanged.
    /// </summary>
    private static TagReadingAxisSource ToReadingAxisSource(this SecondaryMemberLayout member)
    {
        return new TagReadingAxisSource(
            member.Orientation,
            member.RotationRadians,
            member.MeasurementRotationCorrectionRadians,
            member.ReadableAngleMode,
            member.SkipViewReadabilityFlip);
    }
}
