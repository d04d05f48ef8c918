using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Inside zone for a Wye. Shares the HostRect-inside semantics with <see cref="SimpleInsideZone"/>:
/// the zone is centered on the host AABB and filled by the along-axis text-lines packer.
/// </summary>
public sealed class WyeInsideZone : HostRectInsideZoneBase
{
    /// <summary>
    /// All geometry and packing come from HostRectInsideZoneBase. This type only supplies the
    /// WyeInsideZone type name.
    /// </summary>
    public WyeInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.WyeInsideZone, candidate, zoneParams, visualFrame)
    {
    }
}
