
namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Sweep-elbow inside zone, built by the shared elbow inside-zone base.
/// </summary>
public sealed class SweepElbowInsideZone : ElbowInsideZoneBase
{
    /// <summary>
    /// All geometry comes from ElbowInsideZoneBase; this type only fixes the zone type name.
    /// </summary>
    public SweepElbowInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : base(ZoneTypeName.SweepElbowInsideZone, candidate, zoneParams, hostOffsetMm)
    {
    }
}
