using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Sweep-elbow inner-corner zone. Uses the half-chord dimension and a
/// half-angle derived from the elbow's sweep angle.
/// </summary>
public sealed class SweepElbowInnerCornerZone : CornerZoneBase
{
    public SweepElbowInnerCornerZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(
            ZoneTypeName.SweepElbowInnerCornerZone,
            candidate,
            zoneParams,
            hostOffsetMm,
            interTagPaddingMm,
            visualFrame,
            isInnerCorner: true,
            halfAngleRadians: ResolveHalfAngle(candidate))
    {
    }

    private static double ResolveHalfAngle(PlacementCandidate candidate)
    {
        // Half the elbow's sweep angle, with the sweep capped at π/2. A
        // missing or near-zero sweep falls back to π/4 (the 90° case).
        const double defaultHalfAngle = System.Math.PI / 4;
        // Abs makes a negative sweep behave like its positive counterpart. A missing Bend reads as
        // 0 and takes the fallback.
        var fromBend = System.Math.Abs(candidate.Geometry.Bend?.SweepAngle ?? 0);
        if (fromBend <= 1e-6)
        {
            return defaultHalfAngle;
        }

        // A sweep of π/3 gives π/6. A sweep of π is capped to π/2 and gives π/4.
        return System.Math.Min(System.Math.PI / 2, fromBend) / 2;
    }
}
