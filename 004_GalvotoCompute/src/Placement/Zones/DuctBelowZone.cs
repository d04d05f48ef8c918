namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Mirror of DuctAboveZone: strip on the clockwise side of the primary axis, reported as Below.
/// </summary>
public sealed class DuctBelowZone : RectZoneBase
{
    public DuctBelowZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        Galvoto.Compute.Placement.Overflow.OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.DuctBelowZone, DuctAlignedZoneBuilder.Build(
            candidate, zoneParams, hostOffsetMm, interTagPaddingMm, -1,
            ZoneTypeName.DuctBelowZone, visualFrame))
    {
    }

    public override System.Nullable<CardinalDirection> Direction => CardinalDirection.Below;
}
