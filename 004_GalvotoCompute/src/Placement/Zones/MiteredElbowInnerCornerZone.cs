/*
 * Defines a corner zone for the inner corner of a mitered elbow.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class MiteredElbowInnerCornerZone : CornerZoneBase
{
    /// <summary>
    /// It is marked as an inner corner with a half-angle of π/4, which is half of a right-angle
    /// corner.
    /// </summary>
    public MiteredElbowInnerCornerZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(
            ZoneTypeName.MiteredElbowInnerCornerZone,
            candidate,
            zoneParams,
            hostOffsetMm,
            interTagPaddingMm,
            visualFrame,
            isInnerCorner: true,
            halfAngleRadians: System.Math.PI / 4.0)
    {
    }
}
