using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>One of the four outside corners of an axis-aligned host outer rectangle (view-aligned or element frame), typed by semantic zone.</summary>
public sealed class HostCornerZone : CornerZoneBase
{
    /// <summary>
    /// Adds nothing to CornerZoneBase. The constructor is internal, so instances are made within
    /// this assembly, as HostCornerZoneBuilder does.
    /// </summary>
    internal HostCornerZone(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        double hostOffsetMm,
        Point2D corner,
        Vector2D bisector,
        OverflowVisualFrame visualFrame,
        Vector2D? lockedPrimaryAxis)
        : base(typeName, candidate, hostOffsetMm, corner, bisector, visualFrame, lockedPrimaryAxis)
    {
    }
}
