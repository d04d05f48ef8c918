/*
 * Places a tag zone just outside the Above face of the host's view-aligned bounding box by giving
 * the shared world-aligned builder the Above direction and this zone's type name.
 */
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>World-anchored "outside" zone on the Above face of each view's bounding rectangle.</summary>
public sealed class WorldAboveZone : RectZoneBase
{
    public WorldAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.WorldAboveZone, Build(candidate, zoneParams, hostOffsetMm, interTagPaddingMm, visualFrame))
    {
    }

    /// <summary>
    /// Matches the direction passed to the builder, so this reports the face the rectangle really
    /// sits on.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Above;

    /// <summary>
    /// Static because it runs in the base constructor call, before the instance exists.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams p,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        return WorldAlignedZoneBuilder.Build(
            candidate, p, hostOffsetMm, interTagPaddingMm, visualFrame, CardinalDirection.Above, ZoneTypeName.WorldAboveZone);
    }
}
