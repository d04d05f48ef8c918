/*
 * Turns a subject's oriented bounds and tag reading axes into candidate leader exits, each holding
 * a side, an offset point on the bounds and a unit outward direction. Resolve first shifts the
 * bounds center by any measured join offset. Without a visual frame it uses the box axes as they
 * are. With a frame, it finds which box axis the tags mostly read along and signs both box axes
 * from the dominant tag's direction in screen space. BuildExits then places left/right exits along
 * the predominant axis, and top/bottom along the other axis only for LeaderAttachmentSides.All.
 */
namespace Galvoto.Compute.Placement.Secondary;

using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

/// <summary>
/// Reference-bound local payload that exposes exactly the exits selected by one immutable leader-attachment policy.
/// </summary>
internal readonly record struct SecondaryLeaderExit(
    SecondaryLeaderExitSide Side,
    Vector2D Offset,
    Vector2D Outward);

/// <summary>
/// Derives each subject's measured local tag-reading basis and enumerates local left/right or configured leader exits in measured screen space.
/// Readable flipping, rotation normalization, and measurement correction use the authoritative layout semantic frame;
/// tag content/local overhang is accommodated by coordinated leader-extension convergence.
/// No coordinates or unknown fields are serialized by/revealed to user/help/agent.
/// No route selection, tag/leader intersection, overlap, reading-order, boundary, obstacle, mode, output, or UI behavior belongs here.
/// </summary>
internal static class SecondaryLeaderExitGeometry
{
    /// <summary>
    /// Length at or below which an axis counts as degenerate and is replaced by a fallback
    /// direction.
    /// </summary>
    private const double AxisEpsilon = 1e-9;

    /// <summary>
    /// Rigid-layout entry: its subject carries one reading axis per member and no join offset.
    /// </summary>
    internal static IReadOnlyList<SecondaryLeaderExit> Resolve(
        SecondaryRigidLayout layout,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        return Resolve(layout.ToExitSubject(), visualFrame, attachmentSides);
    }

    internal static IReadOnlyList<SecondaryLeaderExit> Resolve(
        LeaderExitSubject subject,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        Guard.ThrowIfNull(subject, nameof(subject));
        OBB groupBounds = subject.Bounds;
        // Moves the exit origin by the measured join offset, which is zero when the subject has
        // none.
        groupBounds.Center += ResolveJoinOffset(subject, visualFrame);
        // The right axis falls back to +X and the top axis to the right axis turned 90°
        // counter-clockwise, so a degenerate box still yields two perpendicular unit axes.
        Vector2D groupRightAxis = NormalizeOrFallback(groupBounds.AxisX, new Vector2D(1.0, 0.0));
        Vector2D groupTopAxis = NormalizeOrFallback(groupBounds.AxisY, groupRightAxis.Rotate90CCW());
        IReadOnlyList<TagReadingAxisSource> tagAxisSources = subject.ReadingAxes;

        // Without a visual frame the box axes and extents are used unsigned: X gives right/left
        // and Y gives top/bottom.
        if (visualFrame is not { } frame)
        {
            return BuildExits(
                groupBounds,
                groupRightAxis,
                groupBounds.ExtentX,
                groupTopAxis,
                groupBounds.ExtentY,
                attachmentSides);
        }

        Vector2D[] tagAxes = new Vector2D[tagAxisSources.Count];
        for (int i = 0; i < tagAxes.Length; ++i)
        {
            // Measurement correction is left out here; only the join offset applies it.
            tagAxes[i] = ResolveTagAxis(tagAxisSources[i], frame, applyMeasurementCorrection: false);
        }

        // Sums of absolute alignments decide which box axis the tags read along; sign is ignored,
        // so opposite-facing tags count alike.
        double alignedWithRight = 0.0;
        double alignedWithTop = 0.0;
        foreach (Vector2D tagAxis in tagAxes)
        {
            alignedWithRight += Math.Abs(tagAxis.DotProduct(groupRightAxis));
            alignedWithTop += Math.Abs(tagAxis.DotProduct(groupTopAxis));
        }

        // Ties, including an empty axis list (0 >= 0), choose the X axis. Example: one tag at 30°
        // to X scores 0.866 against 0.5, so X wins.
        bool rightIsPredominant = alignedWithRight >= alignedWithTop;
        Vector2D predominantAxis = rightIsPredominant ? groupRightAxis : groupTopAxis;
        double predominantExtent = rightIsPredominant ? groupBounds.ExtentX : groupBounds.ExtentY;

        // Picks the tag axis most aligned with the predominant axis; the strict comparison keeps
        // the earliest one on ties.
        Vector2D dominantTagAxis = default;
        if (tagAxes.Length != 0)
        {
            dominantTagAxis = tagAxes[0];
            double dominantAlignment = Math.Abs(dominantTagAxis.DotProduct(predominantAxis));
            for (int i = 1; i < tagAxes.Length; ++i)
            {
                double alignment = Math.Abs(tagAxes[i].DotProduct(predominantAxis));
                if (alignment.CompareTo(dominantAlignment) > 0)
                {
                    dominantAlignment = alignment;
                    dominantTagAxis = tagAxes[i];
                }
            }
        }

        // With no tags the default zero vector lands here, and the predominant axis stands in for
        // it.
        if (dominantTagAxis.Length <= AxisEpsilon)
        {
            dominantTagAxis = predominantAxis;
        }

        // The predominant axis is flipped to point the same way as the dominant tag axis, so the
        // "right" exit lies on the tag's reading side.
        Vector2D predominantOutward = predominantAxis.DotProduct(dominantTagAxis) >= 0.0
            ? predominantAxis
            : -predominantAxis;
        Vector2D screenRightAxis = NormalizeOrFallback(frame.ScreenRightAxis, new Vector2D(1.0, 0.0));
        Vector2D screenUpAxis = NormalizeOrFallback(frame.ScreenUpAxis, screenRightAxis.Rotate90CCW());
        double dominantScreenRight = dominantTagAxis.DotProduct(screenRightAxis);
        double dominantScreenUp = dominantTagAxis.DotProduct(screenUpAxis);
        // Rotates the dominant tag axis 90° counter-clockwise within the screen basis, so screen
        // components (r, u) become (-u, r). Example: a tag reading along screen right (1, 0) gives
        // screen up (0, 1).
        Vector2D measuredSecondaryAxis = NormalizeOrFallback(
            screenRightAxis * -dominantScreenUp + screenUpAxis * dominantScreenRight,
            rightIsPredominant ? groupTopAxis : groupRightAxis);
        // The secondary box axis is signed to agree with that rotated direction, making "top" the
        // side above the tag as read on screen.
        Vector2D secondaryAxis = rightIsPredominant ? groupTopAxis : groupRightAxis;
        double secondaryExtent = rightIsPredominant ? groupBounds.ExtentY : groupBounds.ExtentX;
        Vector2D secondaryOutward = secondaryAxis.DotProduct(measuredSecondaryAxis) >= 0.0
            ? secondaryAxis
            : -secondaryAxis;

        // The predominant pair fills the right/left slots and the secondary pair the top/bottom
        // slots, even when the predominant axis is the box Y axis.
        return BuildExits(
            groupBounds,
            predominantOutward,
            predominantExtent,
            secondaryOutward,
            secondaryExtent,
            attachmentSides);
    }

    /// <summary>
    /// Single-member entry: its subject carries the member's measured join offset.
    /// </summary>
    internal static IReadOnlyList<SecondaryLeaderExit> ResolveForMember(
        SecondaryMemberLayout member,
        OverflowVisualFrame? visualFrame,
        LeaderAttachmentSides attachmentSides)
    {
        return Resolve(member.ToExitSubject(), visualFrame, attachmentSides);
    }

    /// <summary>
    /// Converts a cap-relative measured join point supplied on the subject's current +X +Y axes into a model-space center offset.
    /// </summary>
    private static Vector2D ResolveJoinOffset(
        LeaderExitSubject subject,
        OverflowVisualFrame? visualFrame)
    {
        if (subject.MeasuredJoinOffset is not { } joinOffset)
        {
            return new Vector2D(0.0, 0.0);
        }

        // A missing frame is treated as identity screen axes.
        OverflowVisualFrame frame = visualFrame ?? new OverflowVisualFrame(
            new Vector2D(1.0, 0.0),
            new Vector2D(0.0, 1.0));
        Vector2D eastAxis = frame.ScreenRightAxis.Normalize();
        Vector2D northAxis = frame.ScreenUpAxis.Normalize();
        Vector2D eastCrossNorth = eastAxis.Rotate90CCW();
        // For perpendicular screen axes this factor is +1 when screen up lies counter-clockwise of
        // screen right and -1 when the frame is mirrored, so the Y component flips with a mirrored
        // frame.
        double offsetY = joinOffset.Y * eastCrossNorth.DotProduct(northAxis);

        // Reads ReadingAxes[0], so a subject with a join offset needs at least one reading axis;
        // member subjects supply exactly one. This axis includes measurement correction.
        Vector2D referenceAxis = ResolveTagAxis(
            subject.ReadingAxes[0],
            frame,
            applyMeasurementCorrection: true);
        double axisEast = referenceAxis.DotProduct(eastAxis);
        double axisNorth = referenceAxis.DotProduct(northAxis);
        // Rotates (X, offsetY) from the tag's reading frame into east/north, with X along the
        // reference axis and offsetY along that axis turned 90°. Example: a reference axis equal
        // to north and a join offset of (2, 0) give 2 units along north.
        return eastAxis * (joinOffset.X * axisEast - offsetY * axisNorth)
            + northAxis * (joinOffset.X * axisNorth + offsetY * axisEast);
    }

    private static Vector2D ResolveTagAxis(
        TagReadingAxisSource source,
        OverflowVisualFrame visualFrame,
        bool applyMeasurementCorrection)
    {
        Vector2D horizontalAxis = NormalizeOrFallback(visualFrame.ScreenRightAxis, new Vector2D(1.0, 0.0));
        Vector2D verticalAxis = NormalizeOrFallback(visualFrame.ScreenUpAxis, horizontalAxis.Rotate90CCW());
        // Fixed horizontal and vertical tags read along the frame axes directly and skip rotation
        // and readability handling.
        if (source.Orientation == TagOrientation.Horizontal)
        {
            return horizontalAxis;
        }
        if (source.Orientation == TagOrientation.Vertical)
        {
            return verticalAxis;
        }

        // Other orientations start from the model rotation angle, projected against the frame axes
        // to get a view angle.
        Vector2D modelAxis = new(Math.Cos(source.RotationRadians), Math.Sin(source.RotationRadians));
        Vector2D viewAxis = PlacementSemanticFrameResolver.ProjectModelVectorToView(
            modelAxis,
            horizontalAxis,
            verticalAxis);
        double angle = Math.Atan2(viewAxis.Y, viewAxis.X);
        // The readability flip applies unless the source opts out; the readable-angle mode then
        // normalizes the result.
        if (!source.SkipViewReadabilityFlip)
        {
            angle = PlacementSemanticFrameResolver.NormalizeUndirectedViewAngleToReadableAngle(angle);
        }
        angle = PlacementSemanticFrameResolver.NormalizeForReadableAngleMode(angle, source.ReadableAngleMode);
        // Correction is added after mode normalization, and the sum is made readable again.
        if (applyMeasurementCorrection)
        {
            angle = PlacementSemanticFrameResolver.NormalizeUndirectedViewAngleToReadableAngle(
                angle + source.MeasurementRotationCorrectionRadians);
        }

        // The view angle is mapped back through the frame axes; a degenerate result falls back to
        // the raw model direction.
        return NormalizeOrFallback(
            horizontalAxis * Math.Cos(angle) + verticalAxis * Math.Sin(angle),
            modelAxis);
    }

    private static IReadOnlyList<SecondaryLeaderExit> BuildExits(
        OBB groupBounds,
        Vector2D rightOutward,
        double rightExtent,
        Vector2D topOutward,
        double topExtent,
        LeaderAttachmentSides attachmentSides)
    {
        // Left and bottom are the negations and share the right and top extents.
        Vector2D leftOutward = -rightOutward;
        Vector2D bottomOutward = -topOutward;
        SecondaryLeaderExit left = BuildExit(SecondaryLeaderExitSide.Left, groupBounds, leftOutward, rightExtent);
        SecondaryLeaderExit right = BuildExit(SecondaryLeaderExitSide.Right, groupBounds, rightOutward, rightExtent);
        // Any setting other than All yields only left and right, in that order; All appends top
        // and bottom after them.
        if (attachmentSides != LeaderAttachmentSides.All)
        {
            return
            [
                left,
                right,
            ];
        }

        SecondaryLeaderExit top = BuildExit(SecondaryLeaderExitSide.Top, groupBounds, topOutward, topExtent);
        SecondaryLeaderExit bottom = BuildExit(SecondaryLeaderExitSide.Bottom, groupBounds, bottomOutward, topExtent);
        return
        [
            left,
            right,
            top,
            bottom,
        ];
    }

    private static SecondaryLeaderExit BuildExit(
        SecondaryLeaderExitSide side,
        OBB groupBounds,
        Vector2D outward,
        double extent)
    {
        // The exit point sits extent units out from the center along the outward direction.
        // Example: center (0, 0), outward (1, 0) and extent 5 give offset (5, 0).
        Point2D offset = groupBounds.Center + outward * extent;
        return new SecondaryLeaderExit(side, new Vector2D(offset.X, offset.Y), outward);
    }

    private static Vector2D NormalizeOrFallback(Vector2D axis, Vector2D fallback)
    {
        // Both branches normalize, so the fallback need not have unit length.
        return axis.Length <= AxisEpsilon ? fallback.Normalize() : axis.Normalize();
    }
}
