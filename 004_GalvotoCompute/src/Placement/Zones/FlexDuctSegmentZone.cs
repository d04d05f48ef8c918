using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Resolves a flex-duct segment candidate's primary axis against the
/// screen-anchored visual basis.
/// </summary>
public static class FlexDuctOrientationResolver
{
    /// <summary>
    /// Wraps the angle of <paramref name="axisX"/> into <c>[-π/2, π/2]</c> by
    /// subtracting π when the raw angle is greater than <c>π/2</c> and adding
    /// π when it is less than -<c>π/2</c>.
    /// </summary>
    public static double NormalizeAngleToHalfPi(Vector2D axisX)
    {
        // Atan2 returns values in (-π, π]. Folding makes an axis and its reverse give the same
        // angle: 135° becomes -45°, and 180° becomes 0. Exactly ±90° is left unchanged, so a
        // vertical axis keeps its sign.
        double angle = System.Math.Atan2(axisX.Y, axisX.X);
        if (angle > System.Math.PI / 2.0)
        {
            angle -= System.Math.PI;
        }
        else if (angle < -System.Math.PI / 2.0)
        {
            angle += System.Math.PI;
        }
        return angle;
    }

    /// <summary>
    /// Resolves a per-instance primary axis for <paramref name="anchorKind"/>:
    /// an explicit <paramref name="startConnectorAxis"/> / <paramref name="endConnectorAxis"/>
    /// for an endpoint instance when given, otherwise the segment axis.
    /// </summary>
    public static Vector2D ResolvePrimaryAxis(
        Vector2D segmentAxis,
        FlexDuctZoneAnchorKind anchorKind,
        Vector2D? startConnectorAxis,
        Vector2D? endConnectorAxis)
    {
        // A connector axis is used only for its own endpoint kind. Any other kind, or a missing
        // axis, falls back to the segment axis. Every branch returns a normalized vector.
        return anchorKind switch
        {
            FlexDuctZoneAnchorKind.StartEndpoint when startConnectorAxis.HasValue =>
                startConnectorAxis.Value.Normalize(),
            FlexDuctZoneAnchorKind.EndEndpoint when endConnectorAxis.HasValue =>
                endConnectorAxis.Value.Normalize(),
            _ => segmentAxis.Normalize(),
        };
    }

    /// <summary>
    /// Maps the candidate primary axis into the readable frame of the view:
    /// the readable model axis becomes <see cref="ReadableModelFrame.PrimaryAxis"/>
    /// and its 90° CCW rotation becomes <see cref="ReadableModelFrame.SecondaryAxis"/>.
    /// </summary>
    public static ReadableModelFrame ResolveReadableModelFrame(
        Vector2D primaryAxis,
        OverflowVisualFrame visualFrame)
    {
        ReadableAxisResolution axes = PlacementSemanticFrameResolver.NormalizeReadableModelAxisInView(
            primaryAxis,
            visualFrame.ScreenRightAxis,
            visualFrame.ScreenUpAxis);
        Vector2D readableModelAxis = axes.ReadableModelAxis;
        // Secondary is derived from the readable axis rather than the raw primary, so it flips
        // whenever the readable axis flips.
        return new ReadableModelFrame(
            PrimaryAxis: readableModelAxis,
            SecondaryAxis: readableModelAxis.Rotate90CCW());
    }

    /// <summary>
    /// Returns the readable model axis of <paramref name="segmentAxis"/> in the
    /// view given by <paramref name="screenRightAxis"/> and <paramref name="screenUpAxis"/>.
    /// </summary>
    public static Vector2D NormalizeUndirectedAxisInView(
        Vector2D segmentAxis,
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
    {
        // Gives the same axis as the PrimaryAxis from ResolveReadableModelFrame for equal inputs.
        return PlacementSemanticFrameResolver
            .NormalizeReadableModelAxisInView(segmentAxis, screenRightAxis, screenUpAxis)
            .ReadableModelAxis;
    }
}

/// <summary>
/// Readable screen model frame for a flex-duct segment candidate.
/// </summary>
/// <param name="PrimaryAxis">Readable model axis of the segment.</param>
/// <param name="SecondaryAxis">Axis perpendicular to <paramref name="PrimaryAxis"/> (90° CCW).</param>
public readonly record struct ReadableModelFrame(
    Vector2D PrimaryAxis,
    Vector2D SecondaryAxis);

/// <summary>
/// Outside-band zone for one flex-duct segment, carrying the segment data
/// the zone was built from.
/// </summary>
public sealed class FlexDuctSegmentZone : RectZoneBase, IOutsideCenterSpanZone
{
    public FlexDuctZoneAnchorKind AnchorKind { get; }

    public int SideSign { get; }

    public int SegmentIndex { get; }

    public double TagExtentInT { get; }

    public double TagExtentInD { get; }

    public double SegmentAngleRadians { get; }

    public double NormalizedPathPosition { get; }

    /// <summary>
    /// The centre span is the band's full t range, so no part of the band is excluded as
    /// off-centre.
    /// </summary>
    public double CenterTMin => T_min;

    public double CenterTMax => T_max;

    public FlexDuctSegmentZone(
        ZoneTypeName typeName,
        CardinalRectZoneBuilder.ZoneGeometry geometry,
        FlexDuctZoneAnchorKind anchorKind,
        int sideSign,
        int segmentIndex,
        double tagExtentInT,
        double tagExtentInD,
        double segmentAngleRadians,
        double normalizedPathPosition)
        : base(typeName, geometry)
    {
        AnchorKind = anchorKind;
        SideSign = sideSign;
        SegmentIndex = segmentIndex;
        TagExtentInT = tagExtentInT;
        TagExtentInD = tagExtentInD;
        SegmentAngleRadians = segmentAngleRadians;
        NormalizedPathPosition = normalizedPathPosition;
    }

    /// <summary>
    /// Containment is decided by testing the rectangle's corners against the zone.
    /// </summary>
    public override bool ContainsRect(Rect2D rect) => ContainsRectCorners(rect);
}
