/*
 * Computes the frame and bounds of a strip that lies against one long face of the candidate. The
 * strip spans the full primary extent along the primary axis and reaches outward from the face by
 * the host offset, the tag depth band and a fixed 350 margin. The side sign chooses which
 * perpendicular the strip extends along. The result carries both the local frame (origin, axes, t
 * and d ranges) and the world-aligned bounding box of the strip's corners.
 */
using System;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

internal static class DuctAlignedZoneBuilder
{
    internal static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        int sideSign,
        ZoneTypeName zoneTypeName,
        Galvoto.Compute.Placement.Overflow.OverflowVisualFrame visualFrame)
    {
        var primaryAxis = candidate.Geometry.PrimaryAxis;
        var perpendicularCCW = CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis);
        // Any sign of zero or above keeps the counter-clockwise perpendicular; only a negative
        // sign flips to the other side.
        var secondaryAxis = sideSign >= 0
            ? perpendicularCCW
            : new Vector2D(-perpendicularCCW.X, -perpendicularCCW.Y);

        var primaryDiameter = candidate.Geometry.PrimaryExtent * 2.0;
        // Only the depth band is used here, because the strip length is set by the candidate's
        // size rather than by the tag.
        var (_, DBand) = TagOrientationPlanner.MaxExtentsForZoneType(
            zoneTypeName,
            candidate,
            primaryAxis,
            secondaryAxis,
            visualFrame);
        var tBandHalf = primaryDiameter / 2.0;
        var tMin = -tBandHalf;
        var tMax = tBandHalf;
        var d0 = 0.0;
        var d1 = hostOffsetMm + DBand + 350.0;

        // The origin sits on the face, pushed SecondaryExtent along the chosen perpendicular, so d
        // = 0 is the face and d grows away from the body.
        var axisOrigin = candidate.Geometry.Center
            + secondaryAxis * candidate.Geometry.SecondaryExtent;
        var stripBl = axisOrigin + primaryAxis * tMin + secondaryAxis * d0;
        var stripBr = axisOrigin + primaryAxis * tMax + secondaryAxis * d0;
        var stripTr = axisOrigin + primaryAxis * tMax + secondaryAxis * d1;
        var stripTl = axisOrigin + primaryAxis * tMin + secondaryAxis * d1;
        // For a rotated primary axis this box is larger than the strip itself, since it encloses
        // the tilted corners.
        var region = AabbOf(stripBl, stripBr, stripTr, stripTl);

        return new CardinalRectZoneBuilder.ZoneGeometry(
            axisOrigin,
            primaryAxis,
            secondaryAxis,
            tMin,
            tMax,
            d0,
            d1,
            region);
    }

    private static Rect2D AabbOf(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        var minX = System.Math.Min(System.Math.Min(a.X, b.X), System.Math.Min(c.X, d.X));
        var maxX = System.Math.Max(System.Math.Max(a.X, b.X), System.Math.Max(c.X, d.X));
        var minY = System.Math.Min(System.Math.Min(a.Y, b.Y), System.Math.Min(c.Y, d.Y));
        var maxY = System.Math.Max(System.Math.Max(a.Y, b.Y), System.Math.Max(c.Y, d.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }
}
