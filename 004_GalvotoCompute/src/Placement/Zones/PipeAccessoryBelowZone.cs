/*
 * Defines the zone below a pipe accessory. Its geometry comes from ElementAlignedZoneBuilder.Build
 * with Side.Below.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class PipeAccessoryBelowZone : RectZoneBase
{
    /// <summary>
    /// The zone type name goes to both the base and the builder, so change both together. The
    /// trailing null and true are fixed values.
    /// </summary>
    public PipeAccessoryBelowZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.PipeAccessoryBelowZone,
               ElementAlignedZoneBuilder.Build(candidate, ZoneTypeName.PipeAccessoryBelowZone, zoneParams, hostOffsetMm,
                   ElementAlignedZoneBuilder.Side.Below, visualFrame, null, true))
    {
    }

    /// <summary>
    /// Keep this in step with the Side.Below passed to the builder.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Below;
}
