/*
 * Defines the outer-corner zone of a mitred elbow. It only fixes the corner settings and hands the
 * candidate, zone parameters, host offset, padding and visual frame unchanged to CornerZoneBase.
 */
using System;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class MiteredElbowOuterCornerZone : CornerZoneBase
{
    /// <summary>
    /// Fixed settings: isInnerCorner is false, and the half-angle is pi/4 radians (45 degrees).
    /// </summary>
    public MiteredElbowOuterCornerZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(
            ZoneTypeName.MiteredElbowOuterCornerZone,
            candidate,
            zoneParams,
            hostOffsetMm,
            interTagPaddingMm,
            visualFrame,
            isInnerCorner: false,
            halfAngleRadians: System.Math.PI / 4d)
    {
    }
}
