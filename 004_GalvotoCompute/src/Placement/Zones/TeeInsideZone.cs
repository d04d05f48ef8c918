using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Diem cham giao giua nhanh phai, nhanh trai cua chu T va pipe chinh.
/// </summary>
public sealed class TeeInsideZone : HostRectInsideZoneBase
{
    /// <summary>
    /// All containment and range behaviour comes from HostRectInsideZoneBase. This type only
    /// supplies its own zone type name.
    /// </summary>
    public TeeInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.TeeInsideZone, candidate, zoneParams, visualFrame)
    {
    }
}
