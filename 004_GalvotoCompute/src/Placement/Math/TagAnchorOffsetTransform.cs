/*
 * Rotates 2D offset vectors by quarter turns or by an arbitrary angle. It also re-expresses
 * view-space offsets in a basis built from the view's right vector and its quarter-turned
 * perpendicular.
 */
namespace Galvoto.Compute.Placement.Math;

public static class TagAnchorOffsetTransform
{
    [Obsolete("Offset stays in the raw probe view frame; do not canonicalize in production.")]
    public static Vector2D RotateCounterClockwiseIntoCanonicalAlignedFrame(Vector2D measuredTagCenterToAnchorOffset)
    {
        return new Vector2D(
            -measuredTagCenterToAnchorOffset.Y,
            measuredTagCenterToAnchorOffset.X);
    }

    [Obsolete("Offset stays in the raw probe view frame; do not canonicalize in production.")]
    public static Vector2D RotateClockwiseOutOfCanonicalAlignedFrame(Vector2D canonicalTagCenterToAnchorOffset)
    {
        return new Vector2D(
            canonicalTagCenterToAnchorOffset.Y,
            -canonicalTagCenterToAnchorOffset.X);
    }

    public static Vector2D ResolveWorldTagCenterToAnchorOffset(
        Vector2D localOffset,
        TagOrientation orientation,
        double rotationRadians,
        double measurementRotationCorrectionRadians = 0.0,
        bool applyMeasurementRotationCorrection = false)
    {
        // The correction angle is added only when the flag is set. Any rotation is used only for
        // orientations other than Horizontal and Vertical, which ignore both angles.
        var effectiveRotationRadians = applyMeasurementRotationCorrection
            ? rotationRadians + measurementRotationCorrectionRadians
            : rotationRadians;
        return orientation switch
        {
            TagOrientation.Horizontal => localOffset,
            TagOrientation.Vertical => new Vector2D(-localOffset.Y, localOffset.X),
            _ => Rotate(localOffset, effectiveRotationRadians),
        };
    }

    public static Vector2D ResolveMeasuredLeaderJoinOffset(
        Point2D boxCenterInModel,
        Point2D headInModel,
        Vector2D centerToHeadInView,
        Vector2D viewRight,
        Vector2D viewUp)
    {
        // The view offset is mapped into the model through viewRight and viewUp and added to box
        // center minus head. The sum is then projected onto viewRight and viewRight.Rotate90CCW().
        var modelOffset = boxCenterInModel - headInModel;
        var measuredOffset = modelOffset +
            (viewRight * centerToHeadInView.X) +
            (viewUp * centerToHeadInView.Y);
        return new Vector2D(measuredOffset.DotProduct(viewRight), measuredOffset.DotProduct(viewRight.Rotate90CCW()));
    }

    /// <summary>
    /// Converts a tag-center to join vector from (view-right, view-up)
    /// coordinates to Autodesk's join handle vector.
    /// </summary>
    public static Vector2D ToLeaderJoinContract(Vector2D centerToJoinInView, Vector2D viewRight, Vector2D viewUp)
    {
        // viewUp shapes only this intermediate model vector; the projection basis comes from
        // viewRight alone.
        var modelOffset = (viewRight * centerToJoinInView.X) + (viewUp * centerToJoinInView.Y);
        return new Vector2D(modelOffset.DotProduct(viewRight), modelOffset.DotProduct(viewRight.Rotate90CCW()));
    }

    private static Vector2D Rotate(Vector2D vector, double radians)
    {
        // Counter-clockwise rotation; for example, (1, 0) rotated by π/2 gives about (0, 1).
        var cos = System.Math.Cos(radians);
        var sin = System.Math.Sin(radians);
        return new Vector2D(
            vector.X * cos - vector.Y * sin,
            vector.X * sin + vector.Y * cos);
    }
}
