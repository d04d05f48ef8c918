/*
 * Builds five outer placement zones around a duct elbow, but only for instances registered with
 * the elbow-radius geometry behaviour. The bend is turned into an arc frame, and support points
 * are gathered from the candidate's footprint, oriented box or bounding box. At five evenly spaced
 * angles along the sweep, each zone gets a radial and tangent direction and an anchor pushed out
 * to the farthest support point. Its depth is the host offset plus the tag extent plus a fixed
 * margin. The three inner zones are fans opening away from the arc center, and the two end zones
 * are rectangles along the straight legs. Every zone keeps a rectangular frame for its ranges and
 * bounds, plus a separate boundary polygon for its true shape.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Zones;

using Math = System.Math;

public static class SweepElbowOuterZoneBuilder
{
    /// <summary>
    /// Zones sit at equal steps along the sweep: indices 0 and 4 at the arc ends, 1 to 3 inside,
    /// with index 2 at the midpoint.
    /// </summary>
    private const int ZoneCount = 5;
    /// <summary>
    /// Added to each fan's half angle so neighbouring fans overlap slightly rather than only
    /// touching along a shared edge.
    /// </summary>
    private const double OverlapGuardRadians = 0.04363323129985824;

    public static IReadOnlyList<IZone> BuildZones(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        // Only candidates whose registered behaviour is the elbow-radius kind get zones; a missing
        // definition yields null, which also fails the comparison and returns an empty list.
        if (InstanceBehaviorRegistry
                .GetDefinition(candidate.ElementGroup, candidate.InstanceName)
                ?.GeometryBehavior
            != InstanceGeometryBehavior.DuctFittingElbowRadius)
        {
            return Array.Empty<IZone>();
        }

        // Without bend data there is no arc to follow, so no zones.
        if (!TryResolveArcFrame(candidate.Geometry.Bend, out var arc))
        { return Array.Empty<IZone>(); }
        var support = ResolveSupportGeometry(candidate.Geometry);
        if (support.Points.Count == 0)
        { return Array.Empty<IZone>(); }

        // Neighbouring zone angles are SweepMagnitude/4 apart, so half of that plus the guard
        // makes adjacent fans overlap. Example: a sweep of π/2 gives π/16 ≈ 0.196 plus 0.0436 ≈
        // 0.240 rad. The π/4 cap keeps each fan at most a right angle wide and its tangent at most
        // 1.
        var halfArcAngle = Math.Min(
            Math.PI / 4.0,
            arc.SweepMagnitude / (2.0 * (ZoneCount - 1)) + OverlapGuardRadians);
        var halfAngleTan = Math.Tan(halfArcAngle);
        // Negative for a sweep running the other way, which flips the tangent below; a zero sweep
        // gives 0 and so a zero tangent.
        var arcDirectionSign = Math.Sign(arc.SignedSweep);

        var zones = new List<IZone>(ZoneCount);

        for (var index = 0; index < ZoneCount; index++)
        {
            // Runs 0, 0.25, 0.5, 0.75, 1 across the five zones.
            var angularRatio = index / (double)(ZoneCount - 1);
            var nominalAngle = arc.StartAngle + arc.SignedSweep * angularRatio;
            var radial = new Vector2D(Math.Cos(nominalAngle), Math.Sin(nominalAngle));
            var tangent = radial.Rotate90CCW() * arcDirectionSign;
            // Moves the anchor out to the farthest support point in this direction, so the zone
            // starts beyond the whole drawn body rather than at the centreline.
            var supportRadius = ResolveSupportRadius(
                support.Points,
                arc.Center,
                radial,
                arc.CenterlineRadius);
            var anchor = arc.Center + radial * supportRadius;
            var requiredOuterExtent = TagOrientationPlanner.MaxExtentsForZoneType(
                ZoneTypeName.SweepElbowOuterZone,
                candidate,
                tangent,
                radial,
                visualFrame).DAxisMm;
            // Depth outward from the anchor: host offset, plus the tag's extent along the radial
            // axis, plus a fixed 350 mm.
            var dMax = hostOffsetMm + requiredOuterExtent + 350.0;
            var isFirst = index == 0;
            var isLast = index == ZoneCount - 1;
            // The three inner zones become fans; the first and last become rectangles on the
            // straight legs.
            var expandsToRadius = !isFirst && !isLast;
            var isPeak = index == 2;
            double tMin;
            double tMax;
            CardinalRectZoneBuilder.ZoneGeometry geometry;
            IReadOnlyList<Point2D> boundary;

            if (expandsToRadius)
            {
                // The frame takes the far, widest half aperture so its T range encloses the whole
                // fan.
                var fanHalfAperture = (supportRadius + dMax) * halfAngleTan;
                tMin = -fanHalfAperture;
                tMax = fanHalfAperture;
            }
            else
            {
                // Along t, the start zone lies at negative t and the end zone at positive t; each
                // ends at its leg length and reaches back by half the bounding box's span along
                // the tangent. Example: a 300 mm leg with a 120 mm half span gives t from −300 to
                // −180 at the start and 180 to 300 at the end.
                var legLength = isFirst ? arc.StartLegLength : arc.EndLegLength;
                var tangentHalfSpan = ResolveHalfAabbSpan(
                    candidate.Geometry.BoundingBox,
                    tangent);
                if (isFirst)
                {
                    tMin = -legLength;
                    tMax = -legLength + tangentHalfSpan;
                }
                else
                {
                    tMin = legLength - tangentHalfSpan;
                    tMax = legLength;
                }
            }

            // The geometry is always the rectangular frame, even for fan zones; the boundary built
            // next carries the actual fan shape.
            geometry = BuildGeometry(anchor, tangent, radial, tMin, tMax, dMax);
            boundary = expandsToRadius
                ? BuildFanBoundary(anchor, tangent, radial, supportRadius, dMax, halfAngleTan)
                : BuildRectBoundary(anchor, tangent, radial, tMin, tMax, dMax);

            zones.Add(new SweepElbowOuterZone(
                geometry,
                boundary,
                index,
                angularRatio,
                expandsToRadius,
                isPeak,
                halfArcAngle,
                supportRadius));
        }

        return zones;
    }

    private readonly record struct SweepArcFrame(
        Point2D Center,
        double CenterlineRadius,
        double StartAngle,
        double SignedSweep,
        double SweepMagnitude,
        double StartLegLength,
        double EndLegLength);

    private readonly record struct SupportGeometry(IReadOnlyList<Point2D> Points);

    /// <summary>
    /// Copies the bend into a flat frame and precomputes the unsigned sweep; fails only when the
    /// bend is null.
    /// </summary>
    private static bool TryResolveArcFrame(BendGeometry? bend, out SweepArcFrame arc)
    {
        arc = default;
        if (bend is null)
        { return false; }

        arc = new SweepArcFrame(
            bend.Center,
            bend.Radius,
            bend.StartAngle,
            bend.SweepAngle,
            Math.Abs(bend.SweepAngle),
            bend.StartStraightLength,
            bend.EndStraightLength);
        return true;
    }

    /// <summary>
    /// Footprint polygon points, footprint OBB corners and visible-line endpoints are pooled
    /// together. Only when none of them yields a point does it fall back to the oriented box
    /// corners, and then to the four corners of the axis-aligned bounding box.
    /// </summary>
    private static SupportGeometry ResolveSupportGeometry(
        ElementPlacementGeometry geometry)
    {
        var points = new List<Point2D>();

        if (geometry.FootprintPolygons is { Count: > 0 })
        {
            foreach (var polygon in geometry.FootprintPolygons)
            { points.AddRange(polygon); }
        }

        if (geometry.FootprintOBBs is { Count: > 0 })
        {
            foreach (var obb in geometry.FootprintOBBs)
            { points.AddRange(obb.GetCorners()); }
        }

        if (geometry.VisibleLines is { Count: > 0 })
        {
            foreach (var visibleLine in geometry.VisibleLines)
            {
                points.Add(visibleLine.Geometry.Start);
                points.Add(visibleLine.Geometry.End);
            }
        }

        if (points.Count > 0)
        { return new SupportGeometry(points); }

        if (geometry.OrientedBox is { } obb2)
        { return new SupportGeometry(obb2.GetCorners()); }

        var box = geometry.BoundingBox;
        return new SupportGeometry([
            new Point2D(box.MinX, box.MinY),
            new Point2D(box.MaxX, box.MinY),
            new Point2D(box.MaxX, box.MaxY),
            new Point2D(box.MinX, box.MaxY)
        ]);
    }

    /// <summary>
    /// Takes the largest projection of any point onto the radial direction, measured from the arc
    /// center, and never returns less than the centreline radius. Example: with centreline 400 and
    /// points projecting to 380 and 460 the result is 460; an empty list leaves the −∞ start, so
    /// 400.
    /// </summary>
    private static double ResolveSupportRadius(
        IReadOnlyList<Point2D> points,
        Point2D center,
        Vector2D radial,
        double centerlineRadius)
    {
        var support = double.NegativeInfinity;
        foreach (var point in points)
        {
            support = Math.Max(support, (point - center).DotProduct(radial));
        }

        return Math.Max(centerlineRadius, support);
    }

    /// <summary>
    /// Half the length of the box's shadow on the axis. Example: a 200 × 100 box on axis (0.6, 0.8)
    /// gives (120 + 80) / 2 = 100. Negative spans are clamped to zero, and the axis is normalised
    /// so its length does not scale the result.
    /// </summary>
    private static double ResolveHalfAabbSpan(Rect2D boundingBox, Vector2D axis)
    {
        var width = Math.Max(0, boundingBox.MaxX - boundingBox.MinX);
        var height = Math.Max(0, boundingBox.MaxY - boundingBox.MinY);
        var normalized = axis.Normalize();
        return (Math.Abs(normalized.X) * width
               + Math.Abs(normalized.Y) * height) / 2.0;
    }

    /// <summary>
    /// The frame uses the tangent as T and the radial as D, with D from 0 to dMax; its bounds come
    /// from the rectangle's four corners.
    /// </summary>
    private static CardinalRectZoneBuilder.ZoneGeometry BuildGeometry(
        Point2D anchor,
        Vector2D tangent,
        Vector2D radial,
        double tMin,
        double tMax,
        double dMax)
    {
        var boundary = BuildRectBoundary(anchor, tangent, radial, tMin, tMax, dMax);
        return new CardinalRectZoneBuilder.ZoneGeometry(
            anchor,
            tangent,
            radial,
            tMin,
            tMax,
            0d,
            dMax,
            PolygonZoneBuilder.AabbOf(boundary));
    }

    /// <summary>
    /// Corners in order: the near edge at tMin and tMax on the anchor line, then the far edge dMax
    /// out along the radial.
    /// </summary>
    private static IReadOnlyList<Point2D> BuildRectBoundary(
        Point2D anchor,
        Vector2D tangent,
        Vector2D radial,
        double tMin,
        double tMax,
        double dMax)
    {
        return
        [
            anchor + tangent * tMin,
            anchor + tangent * tMax,
            anchor + tangent * tMax + radial * dMax,
            anchor + tangent * tMin + radial * dMax
        ];
    }

    /// <summary>
    /// The near corners are anchor ± r·tan(half angle), which puts them on the rays from the arc
    /// center at ± the half angle. The far corners use radius r + dMax, so the sides stay on those
    /// rays and the fan widens outward. Example: r 500, dMax 600 and tan 0.245 give half widths
    /// 122.5 and 269.5.
    /// </summary>
    private static IReadOnlyList<Point2D> BuildFanBoundary(
        Point2D anchor,
        Vector2D tangent,
        Vector2D radial,
        double supportRadius,
        double dMax,
        double halfAngleTan)
    {
        var closeHalfAperture = supportRadius * halfAngleTan;
        var farHalfAperture = (supportRadius + dMax) * halfAngleTan;
        return
        [
            anchor - tangent * closeHalfAperture,
            anchor + tangent * closeHalfAperture,
            anchor + radial * dMax + tangent * farHalfAperture,
            anchor + radial * dMax - tangent * farHalfAperture
        ];
    }

    private static Point2D? IntersectLines(
        Point2D firstPoint,
        Vector2D firstDirection,
        Point2D secondPoint,
        Vector2D secondDirection)
    {
        var denominator = Cross(firstDirection, secondDirection);
        if (Math.Abs(denominator) <= 1e-9)
        { return null; }

        var t = Cross(secondPoint - firstPoint, secondDirection) / denominator;
        return firstPoint + firstDirection * t;
    }

    private static double Cross(Vector2D first, Vector2D second)
    {
        return first.X * second.Y - first.Y * second.X;
    }
}
