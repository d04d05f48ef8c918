/*
 * Computes zone geometry for a tap body. The inside variant insets the footprint polygon by the
 * host offset. If no polygon is available, it shrinks the body's half extents instead. The
 * run-side variant prefers an exterior band built from the footprint polygon, and otherwise lays a
 * rectangular corridor beyond the body's end face along the run axis.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

using Math = System.Math;

/// <summary>
/// Builders for tap zone variants.
/// Each method returns a fully-initialized <see cref="PolygonZoneBuilder.PolygonZoneGeometry"/>.
/// </summary>
internal static class TapAlignedZoneBuilder
{
    /// <summary>
    /// Tries the inset footprint polygon first; without a usable polygon it falls back to a
    /// rectangle around the center.
    /// </summary>
    internal static PolygonZoneBuilder.PolygonZoneGeometry BuildInside(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
    {
        var primaryAxis = candidate.Geometry.PrimaryAxis;
        var secondaryAxis = CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis);

        var footprintPolygon = PolygonZoneBuilder.TryGetPrimaryFootprintPolygon(candidate.Geometry);
        if (footprintPolygon is { Length: >= 3 })
        {
            // Shrinks the polygon inward by the host offset; a large offset can leave fewer than
            // three vertices.
            footprintPolygon = PolygonZoneBuilder.InsetConvexPolygon(footprintPolygon, hostOffsetMm);
            if (footprintPolygon.Length < 3)
            {
                // A collapsed inset yields a zone at the center with all four ranges zero, a
                // point-sized bounds rect, and empty boundary and interior lists.
                var center = candidate.Geometry.Center;
                var emptyZone = new CardinalRectZoneBuilder.ZoneGeometry(
                    center, primaryAxis, secondaryAxis,
                    0, 0, 0, 0,
                    new Rect2D(center.X, center.Y, center.X, center.Y));
                return new PolygonZoneBuilder.PolygonZoneGeometry(
                    emptyZone, Array.Empty<Point2D>(), Array.Empty<Point2D>());
            }

            // Ranges are the polygon's extents projected on each axis relative to the candidate
            // center, so the frame encloses the inset polygon.
            var primaryRange = PolygonZoneBuilder.ProjectBounds(
                footprintPolygon, candidate.Geometry.Center, primaryAxis);
            var secondaryRange = PolygonZoneBuilder.ProjectBounds(
                footprintPolygon, candidate.Geometry.Center, secondaryAxis);
            var bounds = PolygonZoneBuilder.AabbOf(footprintPolygon);

            var zoneGeom = new CardinalRectZoneBuilder.ZoneGeometry(
                candidate.Geometry.Center,
                primaryAxis,
                secondaryAxis,
                primaryRange.Min, primaryRange.Max,
                secondaryRange.Min, secondaryRange.Max,
                bounds);

            // The same inset polygon serves both as the debug outline and as the interior used for
            // containment checks.
            return new PolygonZoneBuilder.PolygonZoneGeometry(
                zoneGeom,
                DebugBoundary: footprintPolygon,
                InteriorPolygon: footprintPolygon);
        }

        // The fallback keeps the body's half extents minus the host offset, floored at zero.
        // Example: extents 400 and 150 with a 50 mm offset give ±350 along the primary axis and
        // ±100 along the secondary axis.
        var inD = Math.Max(0, candidate.Geometry.PrimaryExtent - hostOffsetMm);
        var inT = Math.Max(0, candidate.Geometry.SecondaryExtent - hostOffsetMm);
        // Here the bounds come from the whole body rectangle rather than from the inset ranges.
        var b_inside = BuildTapBodyRegion(candidate, primaryAxis, secondaryAxis);

        var zone = new CardinalRectZoneBuilder.ZoneGeometry(
            candidate.Geometry.Center, primaryAxis, secondaryAxis,
            -inD, inD, -inT, inT, b_inside);

        return new PolygonZoneBuilder.PolygonZoneGeometry(zone, PolygonZoneBuilder.BuildBoundaryFromFrame(zone));
    }

    /// <summary>
    /// Exterior band corridor along the Run axis on the side given by
    /// <paramref name="sideSign"/>: +1 = run+ (toward TapEnd, in front of the cap),
    /// -1 = run- (toward TapStart, behind the cylinder).
    /// </summary>
    internal static PolygonZoneBuilder.PolygonZoneGeometry BuildRunSide(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        double interTagPaddingMm,
        int sideSign)
    {
        var primaryAxis = candidate.Geometry.PrimaryAxis;
        var secondaryAxis = CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis);
        // A sideSign of zero counts as the positive side.
        var axisForRun = sideSign >= 0
            ? primaryAxis
            : new Vector2D(-primaryAxis.X, -primaryAxis.Y);

        // The rectangle below is used only when this band comes back null.
        var hullRun = PolygonZoneBuilder.BuildExteriorBandFromPolygon(
            candidate, hostOffsetMm, interTagPaddingMm, axisForRun);
        if (hullRun is not null) return hullRun;

        // The fallback corridor is as wide as the body across the run and starts at the body's end
        // face on the chosen side.
        var tMin = -candidate.Geometry.SecondaryExtent;
        var tMax = candidate.Geometry.SecondaryExtent;
        var dMin = 0.0;
        // Example: an offset of 20 and an outside tag extent of 80 give dMax 450 beyond the end
        // face.
        var dMax = hostOffsetMm
            + PolygonZoneBuilder.ResolveOutsideTagExtentInD(candidate)
            + 350.0;

        var localOrigin = candidate.Geometry.Center
            + axisForRun * candidate.Geometry.PrimaryExtent;

        var localP0 = localOrigin + secondaryAxis * tMin + axisForRun * dMin;
        var localP1 = localOrigin + secondaryAxis * tMax + axisForRun * dMin;
        var localP2 = localOrigin + secondaryAxis * tMax + axisForRun * dMax;
        var localP3 = localOrigin + secondaryAxis * tMin + axisForRun * dMax;
        var localBounds = AabbOf(localP0, localP1, localP2, localP3);

        // In this frame T runs across the run axis and D runs outward along it, the reverse of the
        // inside zone's axis roles.
        var zone = new CardinalRectZoneBuilder.ZoneGeometry(
            localOrigin, secondaryAxis, axisForRun,
            tMin, tMax, dMin, dMax, localBounds);

        return new PolygonZoneBuilder.PolygonZoneGeometry(zone, PolygonZoneBuilder.BuildBoundaryFromFrame(zone));
    }

    /// <summary>
    /// Takes the corners of the body rectangle, center ± PrimaryExtent along the run and ±
    /// SecondaryExtent across it, and reduces them to their axis-aligned box. For a rotated axis
    /// the box is larger than the body: extents 100 and 50 at 45° give a half width of about 106.
    /// </summary>
    private static Rect2D BuildTapBodyRegion(
        PlacementCandidate candidate,
        Vector2D runDirection,
        Vector2D branchDirection)
    {
        var pCapPlusBranch = candidate.Geometry.Center
            + runDirection * candidate.Geometry.PrimaryExtent
            + branchDirection * candidate.Geometry.SecondaryExtent;
        var pCapMinusBranch = candidate.Geometry.Center
            + runDirection * (-candidate.Geometry.PrimaryExtent)
            + branchDirection * candidate.Geometry.SecondaryExtent;
        var pCapMinusMinusBranch = candidate.Geometry.Center
            + runDirection * (-candidate.Geometry.PrimaryExtent)
            + branchDirection * (-candidate.Geometry.SecondaryExtent);
        var pCapPlusMinusBranch = candidate.Geometry.Center
            + runDirection * candidate.Geometry.PrimaryExtent
            + branchDirection * (-candidate.Geometry.SecondaryExtent);
        return AabbOf(pCapPlusBranch, pCapMinusBranch, pCapMinusMinusBranch, pCapPlusMinusBranch);
    }

    private static Rect2D AabbOf(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        var minX = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
        var maxX = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
        var minY = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
        var maxY = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }
}
