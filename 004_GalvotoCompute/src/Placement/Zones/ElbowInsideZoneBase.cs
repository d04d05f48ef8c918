/*
 * Defines an inside zone that follows the element's actual footprint rather than its box. Build
 * tries, in order, the occupied regions, a concave outline of at least three points, and a primary
 * footprint polygon from PolygonZoneBuilder. When one is found, the frame's t and d ranges are the
 * polygon's projected bounds; otherwise a rectangle inset by the host offset is used. The interior
 * fields set at construction then decide every later query: region tests come first, then the
 * polygon test, then the plain rectangle inherited from the base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

public abstract class ElbowInsideZoneBase : RectZoneBase, IZoneDebugBoundary, IVariableBandZone
{
    /// <summary>
    /// Set only when no occupied regions exist and a footprint polygon was found.
    /// </summary>
    private readonly Point2D[]? _interiorPolygon;
    /// <summary>
    /// The separate occupied rings; they take priority over the polygon in every query.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyList<Point2D>>? _interiorRegions;

    protected ElbowInsideZoneBase(
        ZoneTypeName typeName,
        PlacementCandidate candidate,
        SimpleZoneParams zoneParams,
        double hostOffsetMm)
        : this(typeName, Build(candidate, zoneParams, hostOffsetMm))
    {
    }

    private ElbowInsideZoneBase(
        ZoneTypeName typeName,
        PolygonZoneBuilder.PolygonZoneGeometry zoneGeometry)
        : base(typeName, zoneGeometry.Geometry)
    {
        DebugBoundary = zoneGeometry.DebugBoundary;
        _interiorPolygon = zoneGeometry.InteriorPolygon;
        _interiorRegions = zoneGeometry.InteriorRegions;
    }

    public IReadOnlyList<Point2D>? DebugBoundary { get; }

    public override bool AllowOwnBodyOverlap => true;

    /// <summary>
    /// The rectangle is turned into an axis-aligned footprint so that the same region and polygon
    /// corner tests apply to it.
    /// </summary>
    public override bool ContainsRect(Rect2D rect)
        => ContainsTag(TagFootprint2D.AxisAligned(rect));

    public override bool ContainsTag(TagFootprint2D footprint)
    {
        if (_interiorRegions is { Count: > 0 })
        {
            return PolygonZoneBuilder.ContainsOccupiedRegionCorners(_interiorRegions, footprint.Corners);
        }

        if (_interiorPolygon is null)
        {
            // Fallback rectangle case: the base class's frame test decides.
            return base.ContainsTag(footprint);
        }

        return PolygonZoneBuilder.ContainsPolygonCorners(_interiorPolygon, footprint.Corners);
    }

    /// <summary>
    /// Returns the allowed ranges of tag-center t at band d. The source is the occupied regions,
    /// the polygon, or the inset frame, in that order.
    /// </summary>
    public IReadOnlyList<(double Min, double Max)> ResolveCenterRangesAtBand(
        double d,
        double tagExtentInT,
        double tagExtentInD)
    {
        if (_interiorRegions is { Count: > 0 })
        {
            return PolygonZoneBuilder.ResolveOccupiedRegionCenterRangesAtBand(
                _interiorRegions,
                Anchor,
                PrimaryAxisDirection,
                SecondaryAxisDirection,
                d,
                tagExtentInT,
                tagExtentInD);
        }

        if (_interiorPolygon is null)
        {
            // Keeps the whole tag inside the T range, e.g. T from -200 to 200 with a tag 100 long
            // gives -150 to 150; a tag wider than the range gives an empty list.
            var fallbackTMin = T_min + tagExtentInT / 2.0;
            var fallbackTMax = T_max - tagExtentInT / 2.0;
            return fallbackTMin <= fallbackTMax
                ? new[] { (fallbackTMin, fallbackTMax) }
                : Array.Empty<(double Min, double Max)>();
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
        var primaryAxis = ResolvePrimaryAxis(candidate.Geometry);
        var secondaryAxis = CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis);
        var occupiedRegions = candidate.Geometry.OccupiedRegions is { Count: > 0 }
            ? candidate.Geometry.OccupiedRegions
            : null;

        // Occupied regions are flattened into one point list only to measure bounds; the rings
        // themselves stay in InteriorRegions.
        var footprintPolygon = occupiedRegions is null
            ? (candidate.Geometry.ConcaveOutline is { Count: >= 3 } outline
                ? outline.ToArray()
                : PolygonZoneBuilder.TryGetPrimaryFootprintPolygon(candidate.Geometry))
            : occupiedRegions.SelectMany(ring => ring).ToArray();
        // Fewer than three points cannot form an area, so such input falls through to the inset
        // rectangle.
        if (footprintPolygon is { Length: >= 3 })
        {
            // The ranges are measured from the candidate center along each axis, so the frame fits
            // the footprint rather than the box.
            var (tMin, tMax) = PolygonZoneBuilder.ProjectBounds(footprintPolygon, candidate.Geometry.Center, primaryAxis);
            var (dMin, dMax) = PolygonZoneBuilder.ProjectBounds(footprintPolygon, candidate.Geometry.Center, secondaryAxis);
            return new PolygonZoneBuilder.PolygonZoneGeometry(
                new CardinalRectZoneBuilder.ZoneGeometry(
                    candidate.Geometry.Center,
                    primaryAxis,
                    secondaryAxis,
                    tMin,
                    tMax,
                    dMin,
                    dMax,
                    PolygonZoneBuilder.AabbOf(footprintPolygon)),
                footprintPolygon,
                InteriorPolygon: occupiedRegions is null ? footprintPolygon : null,
                InteriorRegions: occupiedRegions);
        }

        // Same inset rule as the other inside zones: the half-extent minus the host offset,
        // clamped at zero.
        var tHalf = System.Math.Max(0.0, candidate.Geometry.PrimaryExtent - hostOffsetMm);
        var dHalf = System.Math.Max(0.0, candidate.Geometry.SecondaryExtent - hostOffsetMm);
        var fallbackGeometry = new CardinalRectZoneBuilder.ZoneGeometry(
            candidate.Geometry.Center,
            primaryAxis,
            secondaryAxis,
            -tHalf,
            tHalf,
            -dHalf,
            dHalf,
            BuildFallbackRegion(candidate.Geometry.Center, primaryAxis, secondaryAxis, tHalf, dHalf));

        // The boundary comes from the frame and InteriorPolygon is null, so queries for this zone
        // use the rectangle paths.
        return new PolygonZoneBuilder.PolygonZoneGeometry(
            fallbackGeometry,
            PolygonZoneBuilder.BuildBoundaryFromFrame(fallbackGeometry),
            InteriorPolygon: null);
    }

    /// <summary>
    /// A near-zero axis falls back to +X, so the perpendicular and the projections stay defined.
    /// </summary>
    private static Vector2D ResolvePrimaryAxis(ElementPlacementGeometry geometry)
    {
        var primaryAxis = geometry.PrimaryAxis;
        return primaryAxis.Length <= 1e-9
            ? new Vector2D(1.0, 0.0)
            : primaryAxis.Normalize();
    }

    private static Rect2D BuildFallbackRegion(
        Point2D center,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        double tHalf,
        double dHalf)
    {
        return PolygonZoneBuilder.AabbOf(new[]
        {
            center + primaryAxis * tHalf + secondaryAxis * dHalf,
            center - primaryAxis * tHalf + secondaryAxis * dHalf,
            center - primaryAxis * tHalf - secondaryAxis * dHalf,
            center + primaryAxis * tHalf - secondaryAxis * dHalf
        });
    }
}
