using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using PlacementMath = Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Builds the two rect zones flanking a UnionEnd candidate. Unlike the per-direction dispatchers
/// (<see cref="RectZoneBuilder"/>) this is direction-agnostic: a UnionEnd line carries both endpoints,
/// so the zones sit on the two sides of the perpendicular bisector at <c>PrimaryExtent</c>.
/// </summary>
public static class UnionEndZoneBuilder
{
    internal const double ClearanceEpsilonMm = 1.0;

    public static IReadOnlyList<IZone> BuildZones(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double modelGeometryPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        ElementPlacementGeometry geometry = candidate.Geometry;
        // A non-positive PrimaryExtent yields no zones at all rather than zones anchored on the
        // center.
        if (geometry.PrimaryExtent <= 0d)
            return Array.Empty<IZone>();

        (Vector2D lineAxis, Vector2D runAxis) = TagPlacementGeometryFactory.ResolveElementAxes(geometry);
        // With no visible lines or graphics the stroke half is 0, so only the model-geometry pad
        // has to be cleared.
        double strokeHalf = MaxStrokeHalfThicknessMm(geometry);
        // The caller's offset is kept only if it already clears pad plus stroke half. Otherwise 1
        // mm is added past that sum, e.g. pad 10, thickness 4, offset 8 gives 10 + 2 + 1 = 13.
        double effectiveHostOffsetMm = hostOffsetMm >= modelGeometryPaddingMm + strokeHalf
            ? hostOffsetMm
            : modelGeometryPaddingMm + strokeHalf + ClearanceEpsilonMm;

        // Both sides are always built: +1 and -1 flip the outward axis, so the zones mirror each
        // other across the run axis.
        return
        [
            new UnionEndZone(BuildZoneGeometry(candidate, lineAxis, runAxis, +1, effectiveHostOffsetMm, visualFrame), +1),
            new UnionEndZone(BuildZoneGeometry(candidate, lineAxis, runAxis, -1, effectiveHostOffsetMm, visualFrame), -1),
        ];
    }

    /// <summary>
    /// Half the maximum stroke thickness across the element's visible geometry — the part of the
    /// line that extends past the true endpoint. The model-geometry pad keeps a zone out only of the
    /// geometric pad circle, so a zone must start beyond the stroke edge too or the drawn line clips it.
    /// </summary>
    private static double MaxStrokeHalfThicknessMm(ElementPlacementGeometry geometry)
    {
        double maxThickness = 0d;
        if (geometry.VisibleLines is not null)
        {
            foreach (ElementCollisionLine visibleLine in geometry.VisibleLines)
                maxThickness = System.Math.Max(maxThickness, visibleLine.Geometry.ThicknessMm);
        }
        if (geometry.VisibleGraphics is not null)
        {
            foreach (PlanLine2D line in geometry.VisibleGraphics.Lines)
                maxThickness = System.Math.Max(maxThickness, line.ThicknessMm);
        }
        return maxThickness / 2d;
    }

    private static CardinalRectZoneBuilder.ZoneGeometry BuildZoneGeometry(
        PlacementCandidate candidate,
        Vector2D lineAxis,
        Vector2D runAxis,
        int sideSign,
        double firstBandOffsetMm,
        OverflowVisualFrame visualFrame)
    {
        Vector2D along = runAxis;
        Vector2D outward = lineAxis * sideSign;
        // The anchor sits PrimaryExtent from the center along this side's outward axis, which is
        // the union end on that side.
        PlacementMath.Point2D anchor = candidate.Geometry.Center + outward * candidate.Geometry.PrimaryExtent;
        (double alongMax, double outwardMax) = TagOrientationPlanner.MaxExtentsForZoneType(
            ZoneTypeName.UnionEndZone,
            candidate,
            along,
            outward,
            visualFrame);
        // The along range is symmetric about the anchor: a 150 mm margin plus half the tag width
        // each way, e.g. alongMax 200 gives -250..250.
        double startAlong = -(150d + alongMax / 2d);
        double endAlong = 150d + alongMax / 2d;
        double startOutward = firstBandOffsetMm;
        // Depth is the tag's outward extent plus 150 mm past the first band, e.g. offset 13 and
        // outwardMax 40 give 13..203.
        double endOutward = firstBandOffsetMm + outwardMax + 150d;
        PlacementMath.Point2D topLeft = anchor + along * startAlong + outward * startOutward;
        PlacementMath.Point2D topRight = anchor + along * endAlong + outward * startOutward;
        PlacementMath.Point2D bottomRight = anchor + along * endAlong + outward * endOutward;
        PlacementMath.Point2D bottomLeft = anchor + along * startAlong + outward * endOutward;
        // The axes may be tilted, so the bounds are the min/max over all four corners, not two
        // opposite ones.
        return new CardinalRectZoneBuilder.ZoneGeometry(
            anchor,
            along,
            outward,
            startAlong,
            endAlong,
            startOutward,
            endOutward,
            new Rect2D(
                System.Math.Min(System.Math.Min(topLeft.X, topRight.X), System.Math.Min(bottomRight.X, bottomLeft.X)),
                System.Math.Min(System.Math.Min(topLeft.Y, topRight.Y), System.Math.Min(bottomRight.Y, bottomLeft.Y)),
                System.Math.Max(System.Math.Max(topLeft.X, topRight.X), System.Math.Max(bottomRight.X, bottomLeft.X)),
                System.Math.Max(System.Math.Max(topLeft.Y, topRight.Y), System.Math.Max(bottomRight.Y, bottomLeft.Y))));
    }
}
