/*
 * Derives a reducer's transition profile: a center, a normalized primary axis with its
 * counter-clockwise perpendicular, a half-length, and outer and inner half-widths. Build starts
 * from a fallback taken directly from the candidate geometry extents. It replaces that fallback
 * with a profile measured from the primary footprint polygon when the polygon has at least three
 * points and gives positive widths at both ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

internal static class TransitionZoneProfileBuilder
{
    internal static TransitionZoneProfile Build(PlacementCandidate candidate)
    {
        var (primaryAxis, secondaryAxis) = ResolveTransitionAxes(candidate.Geometry);
        // In the fallback, PrimaryExtent becomes the half-length and SecondaryExtent both
        // half-widths, each clamped at zero, so inner and outer widths coincide.
        var fallback = new TransitionZoneProfile(
            candidate.Geometry.Center,
            primaryAxis,
            secondaryAxis,
            System.Math.Max(0d, candidate.Geometry.PrimaryExtent),
            System.Math.Max(0d, candidate.Geometry.SecondaryExtent),
            System.Math.Max(0d, candidate.Geometry.SecondaryExtent));

        var polygon = PolygonZoneBuilder.TryGetPrimaryFootprintPolygon(candidate.Geometry);
        if (polygon is null || polygon.Length < 3)
        {
            return fallback;
        }

        return TryResolveTransitionProfileFromFootprint(
                   polygon,
                   candidate.Geometry.Center,
                   primaryAxis,
                   secondaryAxis,
                   out var profile)
            ? profile
            : fallback;
    }

    internal static (Vector2D PrimaryAxis, Vector2D SecondaryAxis) ResolveTransitionAxes(ElementPlacementGeometry geometry)
    {
        var primaryAxis = geometry.PrimaryAxis;
        // A zero-length axis falls back to +X so the perpendicular and the projections stay
        // defined.
        if (primaryAxis.Length <= 0d)
        {
            primaryAxis = new Vector2D(1d, 0d);
        }
        else
        {
            primaryAxis = primaryAxis.Normalize();
        }

        return (primaryAxis, CardinalRectZoneBuilder.PerpendicularCCW(primaryAxis));
    }

    private static bool TryResolveTransitionProfileFromFootprint(
        IReadOnlyList<Point2D> polygon,
        Point2D center,
        Vector2D primaryAxis,
        Vector2D secondaryAxis,
        out TransitionZoneProfile profile)
    {
        profile = default;

        // Each vertex is mapped to local coordinates: X holds its projection on the primary axis,
        // Y on the secondary.
        var projected = new List<Point2D>(polygon.Count);
        for (var i = 0; i < polygon.Count; i++)
        {
            var delta = polygon[i] - center;
            projected.Add(new Point2D(
                delta.DotProduct(primaryAxis),
                delta.DotProduct(secondaryAxis)));
        }

        var minT = projected.Min(static point => point.X);
        var maxT = projected.Max(static point => point.X);
        // Vertices within 1% of the length of either end, but at least 1, count as that end; e.g.
        // length 400 gives tolerance 4.
        var tolerance = System.Math.Max(1d, (maxT - minT) * 0.01);

        var minSide = projected.Where(point => System.Math.Abs(point.X - minT) <= tolerance).ToList();
        var maxSide = projected.Where(point => System.Math.Abs(point.X - maxT) <= tolerance).ToList();
        if (minSide.Count == 0 || maxSide.Count == 0)
        {
            return false;
        }

        // Each end's width is the largest |D| among its vertices, so an asymmetric end is measured
        // by its farther side.
        var minSideOneSided = minSide.Max(static point => System.Math.Abs(point.Y));
        var maxSideOneSided = maxSide.Max(static point => System.Math.Abs(point.Y));
        if (minSideOneSided <= 0d || maxSideOneSided <= 0d)
        {
            return false;
        }

        // Outer width is the wider end and inner is the mean of both ends; ends of 50 and 100 give
        // outer 100 and inner 75.
        var narrowHalfWidth = System.Math.Min(minSideOneSided, maxSideOneSided);
        var outerHalfWidth = System.Math.Max(minSideOneSided, maxSideOneSided);
        // The center moves along the primary axis to the midpoint of the T span, which may differ
        // from the geometry center.
        var centerT = (minT + maxT) / 2d;
        var primaryHalfLength = (maxT - minT) / 2d;

        profile = new TransitionZoneProfile(
            center + (primaryAxis * centerT),
            primaryAxis,
            secondaryAxis,
            primaryHalfLength,
            outerHalfWidth,
            (narrowHalfWidth + outerHalfWidth) / 2d);

        return true;
    }
}

internal readonly record struct TransitionZoneProfile(
    Point2D Center,
    Vector2D PrimaryAxis,
    Vector2D SecondaryAxis,
    double PrimaryHalfLength,
    double OuterHalfWidth,
    double InnerHalfWidth)
{
    /// <summary>
    /// Width between the inner and outer half-widths, zero when they are equal or inverted.
    /// </summary>
    public double OuterBandHalfWidth => System.Math.Max(0d, OuterHalfWidth - InnerHalfWidth);
}
