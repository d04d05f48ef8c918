using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Placement.Zones;

// A mitred (notched) 90 deg elbow body is notch-shaped, and its two end connectors (face /
// size / outlet) are the free ends of the two legs -- not the convex elbow corner. Anchored at
// one connector, the body runs INTO the corner, so the within-leg outside band / corner zones
// (grown from that connector along its outward axis) can span a long way into the notch and
// clash with the other leg's own, similarly-oriented zones.
//
// The corner is recovered as the intersection of the two leg axes (each connector position +
// its outward direction); legs shorter than 100 mm from that corner get no zone. Each remaining
// leg gets ONE rectangular zone spanning the body's extent along the leg axis and grown outward
// across it. Other geometry behaviours get no zones from this builder.
public sealed class MiteredElbowLegZone : RectZoneBase
{
    public int LegIndex { get; }

    public MiteredElbowLegZone(CardinalRectZoneBuilder.ZoneGeometry geometry, int legIndex)
        : base(ZoneTypeName.MiteredElbowLegZone, geometry)
    {
        LegIndex = legIndex;
    }
}

public static class MiteredElbowLegZoneBuilder
{
    public static IReadOnlyList<IZone> BuildZones(
        PlacementCandidate candidate,
        double hostOffsetMm,
        double interTagPaddingMm,
        OverflowVisualFrame visualFrame)
    {
        // A missing definition gives null here, which also differs from the mitred behaviour, so
        // unregistered instances get no zones.
        if (InstanceBehaviorRegistry.GetDefinition(candidate.ElementGroup, candidate.InstanceName)
                ?.GeometryBehavior != InstanceGeometryBehavior.DuctFittingElbowMitered)
            return Array.Empty<IZone>();

        var connectors = candidate.Geometry.Connectors;
        if (connectors is not { Count: 2 }) return Array.Empty<IZone>();

        var a = connectors[0];
        var b = connectors[1];

        // This is the notch bisector. For directions (1,0) and (0,1) the sum normalises to about
        // (0.707, 0.707). Opposite directions sum to zero, so a straight run has no bisector and
        // gets no zones.
        var sum = a.Direction + b.Direction;
        if (sum.Length < 1e-9) return Array.Empty<IZone>();
        sum = sum.Normalize();

        // Mitred elbow axes meet at the convex corner (may lie just outside the notch body).
        if (!TryIntersectAxes(a, b, out var corner)) return Array.Empty<IZone>();

        var bodyPoints = ResolveBodyPoints(candidate.Geometry);
        if (bodyPoints.Count == 0) return Array.Empty<IZone>();

        var zones = new List<IZone>(2);
        for (int i = 0; i < connectors.Count; i++)
        {
            var zone = TryBuildLegZone(
                candidate, connectors[i], i, corner, sum, bodyPoints,
                hostOffsetMm, visualFrame);
            if (zone != null) zones.Add(zone);
        }

        return zones;
    }

    internal static bool TryIntersectAxes(
        ConnectorInfo first, ConnectorInfo second, out Point2D corner)
    {
        corner = default;
        var da = first.Direction;
        var db = second.Direction;
        double det = da.X * db.Y - da.Y * db.X;
        // Parallel axes never meet, so there is no corner to measure legs from.
        if (System.Math.Abs(det) < 1e-9) return false;

        var relative = second.Position - first.Position;
        // This solves first.Position + da*t = second.Position + db*s with 2D cross products. For a
        // at (0,500) pointing (0,1) and b at (500,0) pointing (1,0): det = -1, t = -500, corner =
        // (0,0).
        double t = (relative.X * db.Y - relative.Y * db.X) / det;
        corner = first.Position + da * t;
        return true;
    }

    internal static IReadOnlyList<Point2D> ResolveBodyPoints(ElementPlacementGeometry geometry)
    {
        // An outline needs at least three points. With fewer, the footprint fallbacks are used
        // instead.
        if (geometry.ConcaveOutline is { Count: >= 3 } concaveOutline)
            return concaveOutline.ToArray();

        // Fallback: footprint polygons, otherwise the corners of the footprint boxes.
        var points = new List<Point2D>();

        if (geometry.FootprintPolygons is { Count: > 0 })
        {
            foreach (var polygon in geometry.FootprintPolygons)
                points.AddRange(polygon);

            // Polygons take precedence, so boxes are read only when there are no polygons. An
            // empty result makes the caller return no zones.
            return points;
        }

        if (geometry.FootprintOBBs is { Count: > 0 })
        {
            foreach (var obb in geometry.FootprintOBBs)
                points.AddRange(obb.GetCorners());
        }

        return points;
    }

    private static MiteredElbowLegZone? TryBuildLegZone(
        PlacementCandidate candidate,
        ConnectorInfo connector,
        int legIndex,
        Point2D corner,
        Vector2D notchBisector,
        IReadOnlyList<Point2D> bodyPoints,
        double hostOffsetMm,
        OverflowVisualFrame visualFrame)
    {
        var toConn = connector.Position - corner;
        double legLength = toConn.Length;
        // Leg essentially starts at or nearly at the convex corner (no room at all); nothing
        // to render for this leg.
        if (legLength < 100d) return null;

        // A unit vector from the corner towards the connector. The 100 mm check above rules out a
        // zero divisor.
        var awayAxis = toConn / legLength;
        var crossAxis = awayAxis.Rotate90CCW();

        // Point the cross axis away from the notch bisector.
        if (crossAxis.DotProduct(notchBisector) > 0d)
            crossAxis = new Vector2D(-crossAxis.X, -crossAxis.Y);

        // Projection of the whole body onto this leg's axes, measured from the shared
        // intersection corner (not from this leg's connector).
        double minU = double.MaxValue;
        double maxU = double.MinValue;
        // Starting at 0 means only body points on the outward side set the near edge. If none lie
        // there, the leg gets no zone.
        double maxV = 0d;

        foreach (var p in bodyPoints)
        {
            var rel = p - corner;
            double projU = rel.DotProduct(awayAxis);
            minU = System.Math.Min(minU, projU);
            maxU = System.Math.Max(maxU, projU);
            maxV = System.Math.Max(maxV, rel.DotProduct(crossAxis));
        }

        double fullU = maxU - minU;
        if (fullU <= 0d || maxV <= 0d) return null;

        // Zone reach across the leg: the host clearance plus the largest tag extent along the
        // cross axis, plus a flat 350 mm inter-tag allowance.
        double reach = hostOffsetMm
            + TagOrientationPlanner.MaxExtents(
                TagOrientationPlanner.FramesForMiteredLeg(candidate, awayAxis, visualFrame),
                candidate.TagSize, awayAxis, crossAxis).Item2
            + 350d;

        // The zone is centred on the body's span along the leg, and its near edge sits on the
        // outermost body point. For minU = -50 and maxU = 850, the centre is 400 and the
        // half-length is 450.
        double projU_center = (minU + maxU) / 2d;
        double halfU = fullU / 2d;

        var origin = corner + awayAxis * projU_center + crossAxis * maxV;
        double uMin = -halfU;
        double uMax = halfU;

        var nearStart = origin + awayAxis * uMin;
        var nearEnd = origin + awayAxis * uMax;
        var farEnd = nearEnd + crossAxis * reach;
        var farStart = nearStart + crossAxis * reach;

        // These are the axis-aligned bounds of the possibly rotated rectangle, taken over all four
        // of its corners.
        var bounds = new Rect2D(
            System.Math.Min(System.Math.Min(nearStart.X, nearEnd.X), System.Math.Min(farEnd.X, farStart.X)),
            System.Math.Min(System.Math.Min(nearStart.Y, nearEnd.Y), System.Math.Min(farEnd.Y, farStart.Y)),
            System.Math.Max(System.Math.Max(nearStart.X, nearEnd.X), System.Math.Max(farEnd.X, farStart.X)),
            System.Math.Max(System.Math.Max(nearStart.Y, nearEnd.Y), System.Math.Max(farEnd.Y, farStart.Y)));

        return new MiteredElbowLegZone(
            new CardinalRectZoneBuilder.ZoneGeometry(origin, awayAxis, crossAxis, uMin, uMax, 0d, reach, bounds),
            legIndex);
    }
}
