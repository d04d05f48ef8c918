/*
 * Places a tag zone past the Below face of the host's view-aligned bounding box, using the same
 * shared builder as the other world zones with only the direction and type name changed.
 */
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>World-anchored "outside" zone on the Below face of each view's bounding rectangle.</summary>
public sealed class WorldBelowZone : RectZoneBase
{
    public WorldBelowZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.WorldBelowZone, Build(candidate, zoneParams, hostOffsetMm, interTagPaddingMm, visualFrame))
    {
    }

    /// <summary>
    /// Must stay equal to the direction handed to the builder in Build.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Below;

    private static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams p,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        // With hostOffsetMm 10 and a 40 mm text depth, the zone runs from 5 to 405 mm beyond the
        // Below face (5 + 10 + 40 + 350).
        return WorldAlignedZoneBuilder.Build(
            candidate, p, hostOffsetMm, interTagPaddingMm, visualFrame, CardinalDirection.Below, ZoneTypeName.WorldBelowZone);
    }
}
