using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Side zone builder for flex connectors with rectangular
/// (<see cref="TaggingStyle.Rectangular"/>) tag content. Produces one
/// left-hand and one right-hand zone on the selected path segment. Each
/// zone reaches the slide range plus half the tag length on either side
/// of the segment center along its axis.
/// </summary>
public static class RectangularFlexConnectorSegmentZoneBuilder
{
    /// <summary>
    /// Returns no zones when the candidate has no footprint boxes; otherwise exactly two, left (+1)
    /// first and then right (-1), both on the same segment.
    /// </summary>
    public static IReadOnlyList<IZone> BuildZones(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        var pathObbs = candidate.Geometry.FootprintOBBs;
        // Checked before indexing so an empty path yields an empty list rather than an index error
        // on segment 0.
        if (pathObbs is null || pathObbs.Count == 0)
        {
            return Array.Empty<IZone>();
        }

        var centerSegmentIndex = SelectCenterSegmentIndex(pathObbs);
        var centerObb = pathObbs[centerSegmentIndex];

        var maxExtents = TagOrientationPlanner.MaxExtentsForZoneType(
            ZoneTypeName.RectangularFlexConnectorSegmentZone,
            candidate,
            centerObb.AxisX,
            centerObb.AxisY,
            visualFrame);

        // Item1 is used as the tag's length along the segment axis and Item2 as its width across
        // it.
        double halfTagL = maxExtents.Item1 / 2.0;
        double tagW = maxExtents.Item2;

        // With the 150 mm slide range and a 200 mm tag length, halfTagL is 100 and t runs from
        // -250 to +250 around the segment center.
        double tMin = -(RectangularFlexConnectorSegmentZone.DefaultTagSlideRangeMm + halfTagL);
        double tMax = +(RectangularFlexConnectorSegmentZone.DefaultTagSlideRangeMm + halfTagL);
        // The zone's reach outward from the side edge. For example, a 50 mm host offset and an 80
        // mm tag width give dMax = 480 mm.
        double dMax = hostOffsetMm + tagW + 350.0;

        var leftSide = new RectangularFlexConnectorSegmentZone(
            ZoneTypeName.RectangularFlexConnectorSegmentZone,
            BuildZoneGeometry(centerObb, sideSign: +1, tMin, tMax, dMax),
            sideSign: +1,
            segmentIndex: centerSegmentIndex);
        var rightSide = new RectangularFlexConnectorSegmentZone(
            ZoneTypeName.RectangularFlexConnectorSegmentZone,
            BuildZoneGeometry(centerObb, sideSign: -1, tMin, tMax, dMax),
            sideSign: -1,
            segmentIndex: centerSegmentIndex);

        return new List<IZone> { leftSide, rightSide };
    }

    /// <summary>
    /// Picks the path segment used to construct the side zones. The first
    /// segment is always used.
    /// </summary>
    private static int SelectCenterSegmentIndex(IReadOnlyList<Galvoto.Compute.Placement.Math.OBB> pathObbs)
    {
        return 0;
    }

    /// <summary>
    /// Constructs a side-zone geometry on the specified
    /// <paramref name="obb"/>, oriented to the requested
    /// <paramref name="sideSign"/>, spanning <paramref name="tMin"/> to
    /// <paramref name="tMax"/> along the segment axis and 0 to
    /// <paramref name="dMax"/> outwards from the segment's side edge.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry BuildZoneGeometry(
        Galvoto.Compute.Placement.Math.OBB obb,
        int sideSign,
        double tMin,
        double tMax,
        double dMax)
    {
        return LateralSideZoneGeometry.Build(obb, sideSign, tMin, tMax, dMax);
    }
}

/// <summary>
/// Builds a rectangular zone anchored on one side edge of an oriented
/// bounding box, with the primary axis along the box's X axis and the
/// secondary axis pointing away from the box.
/// </summary>
internal static class LateralSideZoneGeometry
{
    internal static CardinalRectZoneBuilder.ZoneGeometry Build(
        Galvoto.Compute.Placement.Math.OBB obb,
        int sideSign,
        double tMin,
        double tMax,
        double dMax)
    {
        // ExtentY acts as the half-width here, so the anchor sits on the side edge chosen by
        // sideSign.
        var anchor = obb.Center + obb.AxisY * (obb.ExtentY * sideSign);
        var primaryAxis = obb.AxisX;
        // Flipping the secondary axis with the side makes d >= 0 point away from the box on both
        // sides. This is why dMin can stay 0 for either side.
        var secondaryAxis = obb.AxisY * sideSign;
        double dMin = 0.0;

        var nearStart = anchor + primaryAxis * tMin + secondaryAxis * dMin;
        var nearEnd = anchor + primaryAxis * tMax + secondaryAxis * dMin;
        var farEnd = anchor + primaryAxis * tMax + secondaryAxis * dMax;
        var farStart = anchor + primaryAxis * tMin + secondaryAxis * dMax;

        // Region is the world axis-aligned bound of the four corners. On a rotated segment it
        // covers more area than the zone itself.
        var minX = System.Math.Min(System.Math.Min(nearStart.X, nearEnd.X), System.Math.Min(farEnd.X, farStart.X));
        var maxX = System.Math.Max(System.Math.Max(nearStart.X, nearEnd.X), System.Math.Max(farEnd.X, farStart.X));
        var minY = System.Math.Min(System.Math.Min(nearStart.Y, nearEnd.Y), System.Math.Min(farEnd.Y, farStart.Y));
        var maxY = System.Math.Max(System.Math.Max(nearStart.Y, nearEnd.Y), System.Math.Max(farEnd.Y, farStart.Y));

        return new CardinalRectZoneBuilder.ZoneGeometry(
            anchor,
            primaryAxis,
            secondaryAxis,
            tMin,
            tMax,
            dMin,
            dMax,
            new Rect2D(minX, minY, maxX, maxY));
    }
}
