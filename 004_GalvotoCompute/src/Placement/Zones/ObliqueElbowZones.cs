/*
 * Two strip zones on opposite sides of the candidate, built by DuctAlignedZoneBuilder exactly like
 * the duct above and below zones. Because they carry their own type names, tag extents are looked
 * up for those names. The +1 side reports Above.
 */
namespace Galvoto.Compute.Placement.Zones;

public sealed class ObliqueElbowAboveZone : RectZoneBase
{
    public ObliqueElbowAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        Galvoto.Compute.Placement.Overflow.OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.ObliqueElbowAboveZone, DuctAlignedZoneBuilder.Build(
            candidate, zoneParams, hostOffsetMm, interTagPaddingMm, +1,
            ZoneTypeName.ObliqueElbowAboveZone, visualFrame))
    {
    }

    public override System.Nullable<CardinalDirection> Direction => CardinalDirection.Above;
}

/// <summary>
/// Mirror of the above zone with side sign -1, placing the strip on the clockwise perpendicular of
/// the primary axis and reporting Below.
/// </summary>
public sealed class ObliqueElbowBelowZone : RectZoneBase
{
    public ObliqueElbowBelowZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        Galvoto.Compute.Placement.Overflow.OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.ObliqueElbowBelowZone, DuctAlignedZoneBuilder.Build(
            candidate, zoneParams, hostOffsetMm, interTagPaddingMm, -1,
            ZoneTypeName.ObliqueElbowBelowZone, visualFrame))
    {
    }

    public override System.Nullable<CardinalDirection> Direction => CardinalDirection.Below;
}
