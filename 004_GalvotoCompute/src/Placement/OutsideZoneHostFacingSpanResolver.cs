/*
 * Works out where a host lies along a zone's axis and where a corridor toward a tag should leave
 * the host. Resolve projects host outline points into the zone's local frame and keeps the
 * smallest and largest along-axis coordinates. For flex segment zones with a valid index, it uses
 * only that segment's box. ResolveCorridorStart and ClosestPointOnObb pick the host point nearest
 * the tag, trying the segment box first, then all footprint boxes, the oriented box and finally
 * the bounding box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Resolves the host span along a zone axis used for outside-zone base-slot generation.
/// Host boundary corners are projected through <see cref="ZoneCoordinateProjection"/> so
/// oriented host boxes still map onto the zone's parametric frame.
/// </summary>
internal static class OutsideZoneHostFacingSpanResolver
{
    private const double DegenerateSpanEpsilonMm = 1e-6;

    /// <summary>
    /// Returns the host center unchanged with the span [MinT, MaxT]. Example: corners projecting to
    /// 2, 8, 8 and 2 give (2, 8). When no corner exists, so the limits are still infinite, or the
    /// span is narrower than 1e-6, both ends collapse to the center's own projection instead.
    /// </summary>
    internal static (Point2D HostCenter, double MinT, double MaxT) Resolve(IZone zone, ElementPlacementGeometry hostGeometry)
    {
        var minT = double.PositiveInfinity;
        var maxT = double.NegativeInfinity;

        var cornerSource = TryGetZoneSpecificHostCorners(zone, hostGeometry, out var zoneCorners)
            ? zoneCorners
            : HostOutlinePoints(hostGeometry);

        ExpandByCorners(zone, cornerSource, ref minT, ref maxT);

        if (double.IsPositiveInfinity(minT) || double.IsNegativeInfinity(maxT)
            || maxT - minT < DegenerateSpanEpsilonMm)
        {
            maxT = minT = ProjectT(zone, hostGeometry.Center);
        }

        return (hostGeometry.Center, minT, maxT);
    }

    /// <summary>
    /// Preference order: the corners of every footprint box combined, else every footprint
    /// polygon's vertices, else the oriented box corners, else the four bounding box corners. The
    /// result is empty when footprint polygons exist but hold no vertices.
    /// </summary>
    internal static IReadOnlyList<Point2D> HostOutlinePoints(ElementPlacementGeometry hostGeometry)
    {
        if (hostGeometry.FootprintOBBs is { Count: > 0 } footprintBoxes)
        {
            return footprintBoxes
                .SelectMany(footprint => footprint.GetCorners())
                .ToList();
        }

        if (hostGeometry.FootprintPolygons is { Count: > 0 } footprintPolygons)
        {
            return footprintPolygons.SelectMany(polygon => polygon).ToList();
        }

        if (hostGeometry.OrientedBox is { } orientedBox)
        {
            return orientedBox.GetCorners();
        }

        var box = hostGeometry.BoundingBox;
        return new[]
        {
            new Point2D(box.MinX, box.MinY),
            new Point2D(box.MaxX, box.MinY),
            new Point2D(box.MaxX, box.MaxY),
            new Point2D(box.MinX, box.MaxY)
        };
    }

    internal static Point2D ResolveCorridorStart(
        IZone zone,
        ElementPlacementGeometry hostGeometry,
        Point2D tagCenter,
        Point2D fallbackHostCenter)
    {
        // Only the two flex segment zone types carry a segment index; -1 marks any other zone.
        var segmentIndex = zone switch
        {
            FlexDuctSegmentZone flexDuctSegmentZone => flexDuctSegmentZone.SegmentIndex,
            RectangularFlexConnectorSegmentZone rectangularFlexConnectorSegmentZone => rectangularFlexConnectorSegmentZone.SegmentIndex,
            _ => -1
        };

        // A valid index pins the start to that segment's box. An index past the end falls through
        // to the search over all boxes below.
        if (segmentIndex >= 0
            && hostGeometry.FootprintOBBs is { Count: > 0 } footprintBoxes
            && segmentIndex < footprintBoxes.Count)
        {
            return ClosestPointOnObb(footprintBoxes[segmentIndex], tagCenter);
        }

        if (hostGeometry.FootprintOBBs is { Count: > 0 } allFootprintBoxes)
        {
            var closest = fallbackHostCenter;
            var bestDistanceSquared = double.MaxValue;
            // Keeps the nearest candidate by squared distance; the strict comparison keeps the
            // earliest box on ties.
            foreach (var footprint in allFootprintBoxes)
            {
                var point = ClosestPointOnObb(footprint, tagCenter);
                var offset = point - tagCenter;
                var distanceSquared = offset.X * offset.X + offset.Y * offset.Y;
                if (distanceSquared < bestDistanceSquared)
                {
                    bestDistanceSquared = distanceSquared;
                    closest = point;
                }
            }

            return closest;
        }

        if (hostGeometry.OrientedBox is { } orientedBox)
        {
            return ClosestPointOnObb(orientedBox, tagCenter);
        }

        var box = hostGeometry.BoundingBox;
        // A bounding box with zero width or height is not used, and the caller's fallback center
        // is returned.
        if (box.Width > 0 && box.Height > 0)
        {
            return ClosestPointOnObb(
                new OBB(
                    box.Center,
                    new Vector2D(1, 0),
                    new Vector2D(0, 1),
                    box.Width / 2.0,
                    box.Height / 2.0),
                tagCenter);
        }

        return fallbackHostCenter;
    }

    /// <summary>
    /// Clamps the point's box-frame coordinates to the extents, giving the nearest point of the
    /// filled box, so a point already inside comes back unchanged. Example: center (0,0), unit
    /// axes, extents 2 and 1, point (5,0.5) gives (2,0.5). The dot products act as frame
    /// coordinates only with unit axes.
    /// </summary>
    internal static Point2D ClosestPointOnObb(OBB footprint, Point2D point)
    {
        var offset = point - footprint.Center;
        var px = FrameworkCompatibility.Clamp(offset.DotProduct(footprint.AxisX), -footprint.ExtentX, footprint.ExtentX);
        var py = FrameworkCompatibility.Clamp(offset.DotProduct(footprint.AxisY), -footprint.ExtentY, footprint.ExtentY);
        return footprint.Center + footprint.AxisX * px + footprint.AxisY * py;
    }

    /// <summary>
    /// Applies the same segment index rule as ResolveCorridorStart; when it returns false, the out
    /// list is empty rather than null.
    /// </summary>
    private static bool TryGetZoneSpecificHostCorners(
        IZone zone,
        ElementPlacementGeometry hostGeometry,
        out IReadOnlyList<Point2D> corners)
    {
        var segmentIndex = zone switch
        {
            FlexDuctSegmentZone flexDuctSegmentZone => flexDuctSegmentZone.SegmentIndex,
            RectangularFlexConnectorSegmentZone rectangularFlexConnectorSegmentZone => rectangularFlexConnectorSegmentZone.SegmentIndex,
            _ => -1
        };

        if (segmentIndex >= 0
            && hostGeometry.FootprintOBBs is { Count: > 0 } footprintBoxes
            && segmentIndex < footprintBoxes.Count)
        {
            corners = footprintBoxes[segmentIndex].GetCorners();
            return true;
        }

        corners = Array.Empty<Point2D>();
        return false;
    }

    /// <summary>
    /// Widens the running limits by each projected corner; an empty list leaves them at their
    /// infinite starting values.
    /// </summary>
    private static void ExpandByCorners(IZone zone, IReadOnlyList<Point2D> corners, ref double tMin, ref double tMax)
    {
        foreach (var corner in corners)
        {
            var t = ProjectT(zone, corner);
            tMin = System.Math.Min(tMin, t);
            tMax = System.Math.Max(tMax, t);
        }
    }

    /// <summary>
    /// Only the along-axis coordinate is kept, and any across-axis offset is dropped.
    /// </summary>
    private static double ProjectT(IZone zone, Point2D point)
    {
        return ZoneCoordinateProjection.ToLocalCoordinates(zone, point).Along;
    }
}
