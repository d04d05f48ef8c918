/*
 * Defines an elbow inside zone for mitered elbows, with its type name fixed and all other
 * behaviour passed to the base.
 */
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class MiteredElbowInsideZone : ElbowInsideZoneBase
{
    public MiteredElbowInsideZone(PlacementCandidate candidate, SimpleZoneParams zoneParams, double hostOffsetMm)
        : base(ZoneTypeName.MiteredElbowInsideZone, candidate, zoneParams, hostOffsetMm)
    {
    }
}
