/*
 * A sealed zone that only labels itself CrossInsideZone and passes the candidate, parameters and
 * visual frame unchanged to HostRectInsideZoneBase.
 */
namespace Galvoto.Compute.Placement.Zones;

public sealed class CrossInsideZone : HostRectInsideZoneBase
{
    public CrossInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        Galvoto.Compute.Placement.Overflow.OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.CrossInsideZone, candidate, zoneParams, visualFrame)
    {
    }
}
