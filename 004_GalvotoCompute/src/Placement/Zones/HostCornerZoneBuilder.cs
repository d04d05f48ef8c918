/*
 * Produces the four outside corner zones of a host rectangle. It takes the rectangle either in
 * view axes (world corners) or in an element frame (element corners). Both entry points resolve a
 * HostRect and hand it to BuildFourCorners along with the zone type. Only the element form passes
 * a locked primary axis on to the zones.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Shared abstract geometry for the four outside corners of an axis-aligned "host outer rectangle". Callers parameterize which host and which coordinate frame.
/// </summary>
internal static class HostCornerZoneBuilder
{
    internal static IReadOnlyList<IZone> BuildViewAligned(
        PlacementCandidate candidate,
        double hostOffsetMm,
        OverflowVisualFrame visualFrame)
        => BuildFourCorners(
            ZoneTypeName.WorldCornerZone,
            candidate,
            hostOffsetMm,
            HostRect.ResolveViewAligned(candidate.Geometry, visualFrame),
            visualFrame,
            lockedPrimaryAxis: null);

    internal static IReadOnlyList<IZone> BuildElementAligned(
        PlacementCandidate candidate,
        double hostOffsetMm,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis)
        => BuildFourCorners(
            ZoneTypeName.ElementCornerZone,
            candidate,
            hostOffsetMm,
            ElementAlignedZoneBuilder.ResolveHostRect(candidate, lockedPrimaryAxis),
            visualFrame,
            lockedPrimaryAxis);

    private static IReadOnlyList<IZone> BuildFourCorners(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        double hostOffsetMm,
        HostRect hostRect,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis)
    {
        var zones = new List<IZone>(4);
        // The sign pairs give corners in the order (+A,+B), (+A,−B), (−A,+B), (−A,−B).
        foreach (double aSign in new[] { 1.0, -1.0 })
        {
            foreach (double bSign in new[] { 1.0, -1.0 })
            {
                Vector2D axisContribution = hostRect.AxisA * aSign;
                Vector2D axisBContribution = hostRect.AxisB * bSign;
                // Each corner is the centre moved by ±HalfA along AxisA and ±HalfB along AxisB.
                Point2D corner = hostRect.Center
                    + axisContribution * hostRect.HalfA
                    + axisBContribution * hostRect.HalfB;
                // The bisector points outward from the corner. Because the axes are orthonormal,
                // the sum of the two signed axes is a diagonal at 45° to each side, and
                // normalizing it gives length 1.
                Vector2D bisector = (axisContribution + axisBContribution).Normalize();

                zones.Add(new HostCornerZone(
                    typeName, candidate, hostOffsetMm, corner, bisector, visualFrame, lockedPrimaryAxis));
            }
        }

        return zones;
    }
}
