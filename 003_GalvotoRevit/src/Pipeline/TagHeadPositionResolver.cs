/*
 * Computes where a placed tag's head sits in model coordinates by adding a world offset to the
 * tag's anchor position. The offset starts as the measured tag-center-to-anchor offset in the view
 * frame. Model-direction tags have that offset turned by the final view rotation; other
 * orientations have it kept or turned a quarter turn. In both cases the result is projected onto
 * the normalized visual right and up axes.
 */
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Maps a placed tag's world anchor+center offset and measured intrinsic
/// orientation to the tag-head position.
/// </summary>
internal static class TagHeadPositionResolver
{
    /// <summary>
    /// Adds the resolved offset to the anchor one component at a time, so anchor (10, 5) with
    /// offset (-1, 2) gives a head at (9, 7).
    /// </summary>
    internal static Point2D ResolveTagHeadPosition(
        PlacedTag placed,
        double finalViewRotationRadians,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis)
    {
        Vector2D worldCenterOffset = ResolveWorldTagCenterToAnchorOffset(
            placed,
            finalViewRotationRadians,
            visualRightAxis,
            visualUpAxis);

        return new Point2D(
            placed.AnchorPosition.X + worldCenterOffset.X,
            placed.AnchorPosition.Y + worldCenterOffset.Y);
    }

    internal static Vector2D ResolveWorldTagCenterToAnchorOffset(
        PlacedTag placed,
        double finalViewRotationRadians,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis)
    {
        Vector2D measuredOffsetInViewFrame =
            placed.MeasurementTagCenterToAnchorOffset;

        // Only model-direction orientations use the final view rotation; every other orientation
        // ignores it and takes the fixed view-frame path.
        if (!placed.Orientation.IsModelDirection())
        {
            return ResolveViewFrameWorldTagCenterToAnchorOffset(
                measuredOffsetInViewFrame,
                placed.Orientation,
                visualRightAxis,
                visualUpAxis);
        }

        return ResolveModelDirectionWorldTagCenterToAnchorOffset(
            measuredOffsetInViewFrame,
            finalViewRotationRadians,
            visualRightAxis,
            visualUpAxis);
    }

    private static Vector2D ResolveModelDirectionWorldTagCenterToAnchorOffset(
        Vector2D measuredOffsetInViewFrame,
        double finalViewRotationRadians,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis)
    {
        // The final view rotation turns only the measured offset.
        Vector2D rotatedMeasuredOffset =
            TagAnchorOffsetTransform.ResolveWorldTagCenterToAnchorOffset(
                measuredOffsetInViewFrame,
                TagOrientation.AnyModelDirection,
                finalViewRotationRadians);

        return ProjectViewFrameOffsetToModel(
            rotatedMeasuredOffset,
            visualRightAxis,
            visualUpAxis);
    }

    private static Vector2D ResolveViewFrameWorldTagCenterToAnchorOffset(
        Vector2D measuredOffsetInViewFrame,
        TagOrientation orientation,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis)
    {
        // Vertical turns the offset a quarter turn counterclockwise, so measured (2, 1) becomes
        // (-1, 2). Horizontal and any other orientation keep it unchanged.
        Vector2D offsetInViewFrame = orientation switch
        {
            TagOrientation.Horizontal => measuredOffsetInViewFrame,
            TagOrientation.Vertical => new Vector2D(
                -measuredOffsetInViewFrame.Y,
                measuredOffsetInViewFrame.X),
            _ => measuredOffsetInViewFrame,
        };

        return ProjectViewFrameOffsetToModel(
            offsetInViewFrame,
            visualRightAxis,
            visualUpAxis);
    }

    private static Vector2D ProjectViewFrameOffsetToModel(
        Vector2D offsetInViewFrame,
        Vector2D visualRightAxis,
        Vector2D visualUpAxis)
    {
        // The axes are normalized so their length never scales the offset. With right (2, 0), up
        // (0, 3) and offset (-1, 2), the result is (1, 0)·-1 + (0, 1)·2 = (-1, 2).
        Vector2D unitRight = visualRightAxis.Normalize();
        Vector2D unitUp = visualUpAxis.Normalize();

        return
            (unitRight * offsetInViewFrame.X) +
            (unitUp * offsetInViewFrame.Y);
    }

}
