/*
 * Places a tag zone beyond the Right face of the host's view-aligned bounding box. The zone is
 * centred on the host along that face and widened by the zone's span factor plus half a tag width.
 */
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>World-anchored "outside" zone on the Right (+screen-X) face of each view's AABB.</summary>
public sealed class WorldRightZone : RectZoneBase
{
    public WorldRightZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.WorldRightZone, Build(candidate, zoneParams, hostOffsetMm, interTagPaddingMm, visualFrame))
    {
    }

    /// <summary>
    /// Must match the CardinalDirection passed in Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Right;

    /// <summary>
    /// Static so that it can be used as the base constructor argument.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams p,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        return WorldAlignedZoneBuilder.Build(
            candidate, p, hostOffsetMm, interTagPaddingMm, visualFrame, CardinalDirection.Right, ZoneTypeName.WorldRightZone);
    }
}
