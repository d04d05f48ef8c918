/*
 * A strip zone on the positive perpendicular side of the candidate's primary axis, built by
 * DuctAlignedZoneBuilder with side sign +1 and reporting Above.
 */
namespace Galvoto.Compute.Placement.Zones;

public sealed class DuctAboveZone : RectZoneBase
{
    public DuctAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        Galvoto.Compute.Placement.Overflow.OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.DuctAboveZone, DuctAlignedZoneBuilder.Build(
            candidate, zoneParams, hostOffsetMm, interTagPaddingMm, +1,
            ZoneTypeName.DuctAboveZone, visualFrame))
    {
    }

    public override System.Nullable<CardinalDirection> Direction => CardinalDirection.Above;
}
