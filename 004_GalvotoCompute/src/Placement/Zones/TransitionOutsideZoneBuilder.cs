/*
 * Builds the band outside one long side of a reducer. A sideSign of zero or above takes the
 * profile's secondary axis as outward, and a negative one takes its reverse. It first asks
 * PolygonZoneBuilder for an exterior band from the footprint polygon and returns that whenever one
 * comes back. Otherwise it forms a rectangle that starts on the inner half-width line and reaches
 * outward along the chosen axis.
 */
using System;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

internal static class TransitionOutsideZoneBuilder
{
    internal static PolygonZoneBuilder.PolygonZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        int sideSign)
    {
        var profile = TransitionZoneProfileBuilder.Build(candidate);
        var outwardAxis = sideSign >= 0 ? profile.SecondaryAxis : -profile.SecondaryAxis;

        var polygonGeometry = PolygonZoneBuilder.BuildExteriorBandFromPolygon(
            candidate,
            hostOffsetMm,
            interTagPaddingMm,
            outwardAxis);
        if (polygonGeometry is not null)
        {
            return polygonGeometry;
        }

        var longitudinalHalfExtent = PolygonZoneBuilder.ResolveOutsideTagExtentInT(candidate) / 2d
            + System.Math.Max(0d, interTagPaddingMm);
        // The band covers at least the reducer length but widens to fit half a tag plus padding;
        // e.g. half-length 100, tag extent 300 and padding 20 give max(100, 150 + 20) = 170.
        var halfLength = System.Math.Max(profile.PrimaryHalfLength, longitudinalHalfExtent);

        var minT = -halfLength;
        var maxT = halfLength;
        var minD = 0d;
        // Depth runs from the inner half-width line outward by the host offset, the tag depth and
        // a fixed 350 more.
        var maxD = hostOffsetMm + PolygonZoneBuilder.ResolveOutsideTagExtentInD(candidate) + 350d;

        var innerMid = profile.Center + (outwardAxis * profile.InnerHalfWidth);
        var p00 = innerMid + (profile.PrimaryAxis * minT) + (outwardAxis * minD);
        var p10 = innerMid + (profile.PrimaryAxis * maxT) + (outwardAxis * minD);
        var p11 = innerMid + (profile.PrimaryAxis * maxT) + (outwardAxis * maxD);
        var p01 = innerMid + (profile.PrimaryAxis * minT) + (outwardAxis * maxD);

        // Here the primary axis is the first frame axis and the outward axis is the second, so T
        // bounds come before D bounds, the reverse of the order in TransitionInsideZone.
        var geometry = new CardinalRectZoneBuilder.ZoneGeometry(
            innerMid,
            profile.PrimaryAxis,
            outwardAxis,
            minT,
            maxT,
            minD,
            maxD,
            AabbOf(p00, p10, p11, p01));

        return new PolygonZoneBuilder.PolygonZoneGeometry(
            geometry,
            PolygonZoneBuilder.BuildBoundaryFromFrame(geometry));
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
