/*
 * Places a tag zone beyond the Left face of the host's view-aligned bounding box, with the outward
 * axis resolved from the visual frame's screen axes.
 */
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>World-anchored "outside" zone on the Left (−screen-X) face of each view's AABB.</summary>
public sealed class WorldLeftZone : RectZoneBase
{
    public WorldLeftZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.WorldLeftZone, Build(candidate, zoneParams, hostOffsetMm, interTagPaddingMm, visualFrame))
    {
    }

    /// <summary>
    /// Kept equal to the direction that Build passes, so Direction and geometry agree.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Left;

    private static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams p,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        // The type name chooses the text extents and along-span factor, and the direction chooses
        // the outward axis, so both must name the same face.
        return WorldAlignedZoneBuilder.Build(
            candidate, p, hostOffsetMm, interTagPaddingMm, visualFrame, CardinalDirection.Left, ZoneTypeName.WorldLeftZone);
    }
}
