/*
 * Builds a zone centred on the candidate's own body, with t along the candidate's primary axis and
 * d along its counter-clockwise perpendicular, and lets tags overlap that body. The t and d bounds
 * are the body extents shrunk by hostOffsetMm and floored at zero. The world Region is the
 * axis-aligned box of the body's unshrunk corners. Containment checks only the corners in the
 * local frame.
 */
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

public sealed class SolidInsideZone : RectZoneBase
{
    public SolidInsideZone(PlacementCandidate candidate, SimpleZoneParams zoneParams, double hostOffsetMm)
        : base(ZoneTypeName.SolidInsideZone, Build(candidate, zoneParams, hostOffsetMm))
    {
    }

    /// <summary>
    /// The zone lies on the candidate's body, so overlap with that body has to be allowed or no tag
    /// could fit.
    /// </summary>
    public override bool AllowOwnBodyOverlap => true;

    /// <summary>
    /// Unlike the base version, there is no Region pre-check. The four corners are tested in the
    /// local frame only, each with 0.1 tolerance.
    /// </summary>
    public override bool ContainsRect(Rect2D rect)
    {
        var corners = new[]
        {
            new Point2D(rect.MinX, rect.MinY),
            new Point2D(rect.MaxX, rect.MinY),
            new Point2D(rect.MaxX, rect.MaxY),
            new Point2D(rect.MinX, rect.MaxY)
        };
        return ContainsCorners(corners);
    }

    private static CardinalRectZoneBuilder.ZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
    {
        var primaryAxis = candidate.Geometry.PrimaryAxis;
        var secondaryAxis = CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis);
        // For example, a PrimaryExtent of 300 with hostOffsetMm 50 gives t in [-250, 250]. An
        // extent of 40 with the same offset floors to 0, collapsing that axis to the centre line.
        var primaryBand = System.Math.Max(0, candidate.Geometry.PrimaryExtent - hostOffsetMm);
        var secondaryBand = System.Math.Max(0, candidate.Geometry.SecondaryExtent - hostOffsetMm);

        // These corners use the full extents, not the shrunk bands, so Region encloses the whole
        // body and is larger than the t/d range.
        var cTopRight = candidate.Geometry.Center
            + primaryAxis * candidate.Geometry.PrimaryExtent
            + secondaryAxis * candidate.Geometry.SecondaryExtent;
        var cBottomRight = candidate.Geometry.Center
            + primaryAxis * (-candidate.Geometry.PrimaryExtent)
            + secondaryAxis * candidate.Geometry.SecondaryExtent;
        var cBottomLeft = candidate.Geometry.Center
            + primaryAxis * (-candidate.Geometry.PrimaryExtent)
            + secondaryAxis * (-candidate.Geometry.SecondaryExtent);
        var cTopLeft = candidate.Geometry.Center
            + primaryAxis * candidate.Geometry.PrimaryExtent
            + secondaryAxis * (-candidate.Geometry.SecondaryExtent);

        var rect = AabbOf(cTopRight, cBottomRight, cBottomLeft, cTopLeft);
        return new CardinalRectZoneBuilder.ZoneGeometry(
            Anchor: candidate.Geometry.Center,
            PrimaryAxis: primaryAxis,
            SecondaryAxis: secondaryAxis,
            TMin: -primaryBand,
            TMax: primaryBand,
            DMin: -secondaryBand,
            DMax: secondaryBand,
            Region: rect);
    }

    /// <summary>
    /// The axes may be rotated, so all four corners are needed to get the world-aligned bounds.
    /// </summary>
    private static Rect2D AabbOf(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        var minX = System.Math.Min(System.Math.Min(a.X, b.X), System.Math.Min(c.X, d.X));
        var maxX = System.Math.Max(System.Math.Max(a.X, b.X), System.Math.Max(c.X, d.X));
        var minY = System.Math.Min(System.Math.Min(a.Y, b.Y), System.Math.Min(c.Y, d.Y));
        var maxY = System.Math.Max(System.Math.Max(a.Y, b.Y), System.Math.Max(c.Y, d.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }
}
