/*
 * Defines the zone above a pipe accessory. Its geometry comes from ElementAlignedZoneBuilder.Build
 * with Side.Above.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class PipeAccessoryAboveZone : RectZoneBase
{
    /// <summary>
    /// The zone type name goes to both the base and the builder, so change both together. The
    /// trailing null and true are fixed values.
    /// </summary>
    public PipeAccessoryAboveZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
        : base(ZoneTypeName.PipeAccessoryAboveZone,
               ElementAlignedZoneBuilder.Build(candidate, ZoneTypeName.PipeAccessoryAboveZone, zoneParams, hostOffsetMm,
                   ElementAlignedZoneBuilder.Side.Above, visualFrame, null, true))
    {
    }

    /// <summary>
    /// Keep this in step with the Side.Above passed to the builder.
    /// </summary>
    public override CardinalDirection? Direction => CardinalDirection.Above;
}
