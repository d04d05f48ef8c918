using System;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Side-region zone associated with a single flex-connector path segment.
/// <para>
/// One zone is built per side (left and right) of the segment. Each zone
/// is anchored on the segment's side edge, extends along the segment axis
/// by the slide range plus half the tag length in both directions, and
/// reaches outwards from that edge in the secondary axis.
/// </para>
/// </summary>
public sealed class RectangularFlexConnectorSegmentZone : RectZoneBase, IOutsideBandCountOverride
{
    /// <summary>
    /// Reported through IOutsideBandCountOverride for every instance.
    /// </summary>
    public const int DefaultOutsideBandCount = 8;
    /// <summary>
    /// Millimetres of slide on each side of the segment center. The builder adds half the tag
    /// length to this.
    /// </summary>
    public const double DefaultTagSlideRangeMm = 150;

    /// <summary>Secondary-axis side of the segment: +1 for the left-hand
    /// zone, -1 for the right-hand zone.
    /// </summary>
    public int SideSign { get; }

    /// <summary>Index of the path segment whose axial direction the zone
    /// inherits via its anchor + axis frame.
    /// </summary>
    public int SegmentIndex { get; }

    public int OutsideBandCount => DefaultOutsideBandCount;

    /// <summary>
    /// sideSign is stored as given. The builder passes +1 or -1, and the geometry's secondary axis
    /// already carries the same sign.
    /// </summary>
    public RectangularFlexConnectorSegmentZone(
        ZoneTypeName typeName,
        CardinalRectZoneBuilder.ZoneGeometry geometry,
        int sideSign,
        int segmentIndex)
        : base(typeName, geometry)
    {
        SideSign = sideSign;
        SegmentIndex = segmentIndex;
    }

    /// <summary>
    /// Only the rectangle's four corners are checked against the zone's
    /// local frame; the world-aligned region bounds are not applied.
    /// </summary>
    public override bool ContainsRect(Rect2D rect) => ContainsRectCorners(rect);
}
