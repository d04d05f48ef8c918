/*
 * Defines the zone inside a reducer body, where a tag must sit wholly within the interior. Build
 * chooses the frame. If the candidate has a primary footprint polygon with at least three points,
 * the zone spans that polygon's projections on the transition axes and keeps the polygon for
 * containment and center-range queries. Otherwise it uses a rectangle from
 * TransitionZoneProfileBuilder's inner half-width and half-length, shrunk by the host offset.
 * Containment requires every corner inside.
 */
using System;
using System.Collections.Generic;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Zone nam trong long reducer. Moi tag nam HOAN TOAN trong inner half-width B.
/// </summary>
public sealed class TransitionInsideZone : RectZoneBase, IZoneDebugBoundary, IVariableBandZone
{
    /// <summary>
    /// Null when the profile rectangle is used; when set, ContainsTag and ResolveCenterRangesAtBand
    /// test against it instead of the rectangle frame.
    /// </summary>
    private readonly Point2D[]? _interiorPolygon;

    public TransitionInsideZone(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : this(Build(candidate, zoneParams, hostOffsetMm))
    {
    }

    private TransitionInsideZone(PolygonZoneBuilder.PolygonZoneGeometry zoneGeometry)
        : base(ZoneTypeName.TransitionInsideZone, zoneGeometry.Geometry)
    {
        DebugBoundary = zoneGeometry.DebugBoundary;
        _interiorPolygon = zoneGeometry.InteriorPolygon;
    }

    public IReadOnlyList<Point2D> DebugBoundary { get; }

    /// <summary>
    /// Overlap with the candidate's own body is permitted, since every tag in this zone lies within
    /// the reducer outline.
    /// </summary>
    public override bool AllowOwnBodyOverlap => true;

    public override bool ContainsRect(Rect2D rect)
    {
        // Khong goi MarginBandZoneBase.ContainsRect (edge-clip) - band B la vung giu du tag
        // hoan toan tu trong ra, contain check phai bat buoc 4 goc.
        return ContainsRectCorners(rect);
    }

    public override bool ContainsTag(TagFootprint2D footprint)
    {
        // Transition giu tag trong long: bat buoc MOI goc footprint phai nam trong B.
        // Khong cho phep edge-clip (Outside contract) hay even-split (Inside contract)
        // - khac voi MarginBandZoneBase chung. Day la contract rieng cua transition interior zone.
        if (_interiorPolygon is null)
        {
            return base.ContainsTag(footprint);
        }

        return PolygonZoneBuilder.ContainsPolygonCorners(_interiorPolygon, footprint.Corners);
    }

    /// <summary>
    /// Variable-band range tai band d: tra ve tam grid hop le trong
    /// [T_min + halfTagT, T_max - halfTagT], hoac theo polygon long neu co.
    /// </summary>
    public IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(double d, double tagExtentInT, double tagExtentInD)
    {
        if (_interiorPolygon is null)
        {
            // Tag centers must stay half the tag extent from each end. With T_min -100, T_max 100
            // and extent 40, centers run from -80 to 80. A tag longer than the span gets an empty
            // list. In this branch d and tagExtentInD do not affect the result.
            var minSlideT = T_min + tagExtentInT / 2d;
            var maxSlideT = T_max - tagExtentInT / 2d;
            return minSlideT <= maxSlideT ? new[] { (minSlideT, maxSlideT) } : Array.Empty<(double, double)>();
        }

        return PolygonZoneBuilder.ResolvePolygonCenterRangesAtBand(
            _interiorPolygon,
            Anchor,
            PrimaryAxisDirection,
            SecondaryAxisDirection,
            d,
            tagExtentInT,
            tagExtentInD);
    }

    private static PolygonZoneBuilder.PolygonZoneGeometry Build(
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
    {
        var (primaryAxis, secondaryAxis) = TransitionZoneProfileBuilder.ResolveTransitionAxes(candidate.Geometry);
        var polygon = PolygonZoneBuilder.TryGetPrimaryFootprintPolygon(candidate.Geometry);
        // Polygons with fewer than three points cannot bound an area, so they fall through to the
        // profile rectangle.
        if (polygon is not null && polygon.Length >= 3)
        {
            // D bounds come from projecting the polygon on the secondary axis and T bounds from
            // the primary axis, both relative to the geometry center; no host offset is applied in
            // this branch.
            var (minD, maxD) = PolygonZoneBuilder.ProjectBounds(
                polygon, candidate.Geometry.Center, secondaryAxis);
            var (minT, maxT) = PolygonZoneBuilder.ProjectBounds(
                polygon, candidate.Geometry.Center, primaryAxis);
            var polygonAabb = PolygonZoneBuilder.AabbOf(polygon);

            return new PolygonZoneBuilder.PolygonZoneGeometry(
                new CardinalRectZoneBuilder.ZoneGeometry(
                    candidate.Geometry.Center,
                    secondaryAxis,
                    primaryAxis,
                    minD,
                    maxD,
                    minT,
                    maxT,
                    polygonAabb),
                polygon,
                InteriorPolygon: polygon);
        }

        var profile = TransitionZoneProfileBuilder.Build(candidate);
        // Half-sizes are clamped at zero, so an offset larger than the reducer gives a degenerate
        // zone rather than inverted bounds; e.g. inner half-width 60 and offset 20 give halfD 40.
        var halfD = System.Math.Max(0d, profile.InnerHalfWidth - hostOffsetMm);
        var halfT = System.Math.Max(0d, profile.PrimaryHalfLength - hostOffsetMm);

        // The corners use the full inner half-width and half-length, not the offset-reduced
        // values, so the AABB can be larger than the zone itself.
        var topRight = profile.Center + (profile.PrimaryAxis * profile.PrimaryHalfLength) + (profile.SecondaryAxis * profile.InnerHalfWidth);
        var topLeft = profile.Center + (profile.PrimaryAxis * -profile.PrimaryHalfLength) + (profile.SecondaryAxis * profile.InnerHalfWidth);
        var bottomLeft = profile.Center + (profile.PrimaryAxis * -profile.PrimaryHalfLength) + (profile.SecondaryAxis * -profile.InnerHalfWidth);
        var bottomRight = profile.Center + (profile.PrimaryAxis * profile.PrimaryHalfLength) + (profile.SecondaryAxis * -profile.InnerHalfWidth);

        var geometry = new CardinalRectZoneBuilder.ZoneGeometry(
            profile.Center,
            profile.SecondaryAxis,
            profile.PrimaryAxis,
            -halfD,
            halfD,
            -halfT,
            halfT,
            AabbOf(topRight, topLeft, bottomLeft, bottomRight));

        return new PolygonZoneBuilder.PolygonZoneGeometry(
            geometry,
            PolygonZoneBuilder.BuildBoundaryFromFrame(geometry));
    }

    /// <summary>
    /// Axis-aligned box of four points, needed because the frame axes may be rotated relative to X
    /// and Y.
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
