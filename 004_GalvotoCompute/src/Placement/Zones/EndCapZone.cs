/*
 * Builds the rectangular band just beyond one end of a linear host element. Element axes come from
 * TagPlacementGeometryFactory, and the outward direction is the negated outboard axis. The band
 * starts at the cap point with no clearance, spans the cross-section symmetrically, and has its
 * world bounding box precomputed as Region.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Duct chain end-cap zone. Anchored at the element's end point (centre moved
/// back along the outboard axis by the primary extent); the band extends
/// outward from that end and spans the cross-section symmetrically.
/// </summary>
public sealed class EndCapZone : RectZoneBase, IOutsideBandCountOverride
{
    /// <summary>
    /// Number of outside bands used for this zone.
    /// </summary>
    public const int DefaultOutsideBandCount = 4;

    /// <summary>
    /// Fixed at 4 for every candidate, whatever its geometry.
    /// </summary>
    public int OutsideBandCount => DefaultOutsideBandCount;

    public EndCapZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        OverflowVisualFrame visualFrame)
        : base(
            ZoneTypeName.EndCapZone,
            BuildZoneGeometry(candidate, zoneParams, hostOffsetMm, visualFrame))
    {
    }

    /// <summary>
    /// Runs before the base constructor, because RectZoneBase receives the finished geometry.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry BuildZoneGeometry(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm,
        OverflowVisualFrame visualFrame)
    {
        var (outboardDir, lengthwiseDir) = TagPlacementGeometryFactory.ResolveElementAxes(candidate.Geometry);
        // The band grows away from the element, so outward is the reverse of the outboard axis.
        Vector2D outward = -outboardDir;

        // This equals Center + outward * PrimaryExtent. Example: centre (0,0), outboard (1,0) and
        // PrimaryExtent 500 give cap (-500,0), and the band extends toward negative X.
        Point2D cap = candidate.Geometry.Center - outboardDir * candidate.Geometry.PrimaryExtent;
        // Only the outward tag extent is used; the along-face extent is discarded because the span
        // is fixed to the cross-section.
        var (_, maxExtentOutward) = TagOrientationPlanner.MaxExtentsForZoneType(
            ZoneTypeName.EndCapZone,
            candidate,
            lengthwiseDir,
            outward,
            visualFrame);
        // Clip along-face bounds to the cross-section footprint.
        double capAlongHalf = candidate.Geometry.SecondaryExtent;
        double t_min = -capAlongHalf;
        double t_max = capAlongHalf;
        double d_zoneMin = 0;
        // Example: hostOffsetMm 50 and an outward tag extent of 120 give a depth of 320 mm.
        double d_zoneMax = hostOffsetMm + maxExtentOutward + 150;

        Point2D p0 = cap + lengthwiseDir * t_min + outward * d_zoneMin;
        Point2D p1 = cap + lengthwiseDir * t_max + outward * d_zoneMin;
        Point2D p2 = cap + lengthwiseDir * t_max + outward * d_zoneMax;
        Point2D p3 = cap + lengthwiseDir * t_min + outward * d_zoneMax;

        // The bounding box covers the rotated band and is larger than it when the axes are not
        // axis-aligned.
        double minX = System.Math.Min(System.Math.Min(p0.X, p1.X), System.Math.Min(p2.X, p3.X));
        double maxX = System.Math.Max(System.Math.Max(p0.X, p1.X), System.Math.Max(p2.X, p3.X));
        double minY = System.Math.Min(System.Math.Min(p0.Y, p1.Y), System.Math.Min(p2.Y, p3.Y));
        double maxY = System.Math.Max(System.Math.Max(p0.Y, p1.Y), System.Math.Max(p2.Y, p3.Y));

        return new CardinalRectZoneBuilder.ZoneGeometry(
            Anchor: cap,
            PrimaryAxis: lengthwiseDir,
            SecondaryAxis: outward,
            TMin: t_min,
            TMax: t_max,
            DMin: d_zoneMin,
            DMax: d_zoneMax,
            Region: new Rect2D(minX, minY, maxX, maxY));
    }
}
