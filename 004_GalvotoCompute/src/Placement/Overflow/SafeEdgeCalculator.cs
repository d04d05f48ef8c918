/*
 * Turns each side of an element's footprint into a leader landing segment placed inside the
 * footprint. Rings come from the first available of the footprint polygons, the footprint OBBs,
 * the oriented box, or the bounding box. Each side, except the connecting ends of duct, flex duct
 * and pipe runs, is trimmed at both ends. It is then moved inward by a depth limited by the ring's
 * thickness behind it, and each ring's signed-area winding decides which perpendicular points
 * inward.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Overflow;

/// <summary>
/// Derives inward-facing safe edges for leader landing from the oriented footprint.
/// </summary>
/// <remarks>
/// The calculator is intentionally geometry-only. It does not choose a final
/// landing point; it provides safe landing geometry inset from the footprint edges.
/// </remarks>
public static class SafeEdgeCalculator
{
    /// <summary>
    /// End trim is 20% of the side length, raised to the settings minimum and capped at 35%.
    /// Example: a 100 mm side with a 30 mm minimum trims 30 mm per end, and a 50 mm side trims
    /// max(10, 30) capped to 17.5 mm.
    /// </summary>
    private const double EndInsetFraction = 0.2;
    private const double MaxEndInsetFraction = 0.35;
    /// <summary>
    /// Depth is 20% of the inward thickness, raised to the settings minimum and capped at half the
    /// thickness, so the segment sits no deeper than midway across.
    /// </summary>
    private const double DepthInsetFraction = 0.2;
    private const double EpsilonMm = 1e-6;

    /// <summary>
    /// Calculates safe leader landing edges from the footprint polygon.
    /// </summary>
    /// <param name="geometry">Element geometry carrying the footprint/OBB.</param>
    /// <param name="settings">Optional settings defining landing inset/depth.</param>
    public static IReadOnlyList<SafeEdge> CalculateSafeEdges(
        ElementPlacementGeometry geometry,
        GlobalPlacementSettings? settings = null)
    {
        settings ??= GlobalPlacementSettings.Default;
        var result = new List<SafeEdge>();

        foreach (var ring in GetFootprintRings(geometry))
        {
            // Positive (counter-clockwise) area makes Rotate90CCW of the side direction inward;
            // otherwise Rotate90CW is used.
            bool counterClockwise = SignedArea(ring) > 0;
            for (int i = 0; i < ring.Length; i++)
            {
                var rawEdge = new SafeEdge(ring[i], ring[(i + 1) % ring.Length]);
                if (IsConnectingSide(rawEdge, geometry))
                    continue;

                var inward = counterClockwise
                    ? rawEdge.Direction.Rotate90CCW()
                    : rawEdge.Direction.Rotate90CW();
                var insetEdge = InsetEnds(rawEdge, settings.LeaderLandingEndInsetMm);
                result.Add(ShiftInward(ring, i, insetEdge, inward, settings.LeaderLandingDepthMm));
            }
        }

        return result;
    }

    private static IReadOnlyList<Point2D[]> GetFootprintRings(ElementPlacementGeometry geometry)
    {
        if (geometry.FootprintPolygons is { Count: > 0 })
            return geometry.FootprintPolygons;

        if (geometry.FootprintOBBs is { Count: > 0 })
            return geometry.FootprintOBBs.Select(obb => obb.GetCorners()).ToArray();

        if (geometry.OrientedBox != null)
            return [geometry.OrientedBox.Value.GetCorners()];

        var box = geometry.BoundingBox;
        return
        [
            new Point2D[]
            {
                new(box.MaxX, box.MaxY),
                new(box.MinX, box.MaxY),
                new(box.MinX, box.MinY),
                new(box.MaxX, box.MinY)
            }
        ];
    }

    private static bool IsConnectingSide(SafeEdge edge, ElementPlacementGeometry geometry)
    {
        // For duct, flex duct and pipe runs, sides more than about 26° off the primary
        // axis (|cos| below 0.9 for unit vectors) are the connecting ends and give no edge.
        return geometry.ElementGroup switch
        {
            ElementGroup.Duct
                or ElementGroup.FlexDuct or ElementGroup.Pipe =>
                System.Math.Abs(edge.Direction.DotProduct(geometry.PrimaryAxis)) < 0.9,
            _ => false
        };
    }

    private static SafeEdge InsetEnds(SafeEdge edge, double minimumInsetMm)
    {
        double length = edge.Length;
        // Sides shorter than 1e-6 mm are returned untrimmed.
        if (length < EpsilonMm)
            return edge;

        double inset = System.Math.Min(
            System.Math.Max(length * EndInsetFraction, minimumInsetMm),
            length * MaxEndInsetFraction);
        return new SafeEdge(
            edge.Start + edge.Direction * inset,
            edge.End - edge.Direction * inset);
    }

    private static SafeEdge ShiftInward(
        Point2D[] ring,
        int edgeIndex,
        SafeEdge insetEdge,
        Vector2D inward,
        double minimumDepthMm)
    {
        // Thickness is measured from the midpoint and both trimmed ends, and the smallest value
        // bounds the shift.
        var centerPoint = new Point2D(
            (insetEdge.Start.X + insetEdge.End.X) / 2.0,
            (insetEdge.Start.Y + insetEdge.End.Y) / 2.0);

        double thickness = double.PositiveInfinity;
        thickness = System.Math.Min(thickness, InwardThickness(ring, edgeIndex, centerPoint, inward));
        thickness = System.Math.Min(thickness, InwardThickness(ring, edgeIndex, insetEdge.Start, inward));
        thickness = System.Math.Min(thickness, InwardThickness(ring, edgeIndex, insetEdge.End, inward));

        double depth = ResolveDepth(thickness, minimumDepthMm);
        var offset = inward * depth;

        return insetEdge with
        {
            Start = insetEdge.Start + offset,
            End = insetEdge.End + offset
        };
    }

    private static double ResolveDepth(double thickness, double minimumDepthMm)
    {
        // When no other side is hit, thickness stays infinite and the settings minimum is used.
        // Example: thickness 40 with minimum 5 gives max(5, 8) = 8, and thickness 6 gives max(5,
        // 1.2) = 5, capped to 3.
        if (double.IsNaN(thickness) || double.IsInfinity(thickness))
            return minimumDepthMm;

        return System.Math.Min(System.Math.Max(minimumDepthMm, thickness * DepthInsetFraction), thickness / 2.0);
    }

    private static double InwardThickness(
        Point2D[] ring,
        int edgeIndex,
        Point2D origin,
        Vector2D inward)
    {
        // Casts a ray from origin along inward and keeps the nearest hit on any other side,
        // measured in multiples of inward's length.
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < ring.Length; i++)
        {
            if (i == edgeIndex)
                continue;

            var a = ring[i];
            var b = ring[(i + 1) % ring.Length];
            var s = b - a;
            // Sides parallel to the ray cannot be hit and are skipped.
            double denominator = Cross(inward, s);
            if (System.Math.Abs(denominator) <= 1e-12)
                continue;

            // Solving origin + t·inward = a + u·s gives the distance t and the side parameter u.
            // Hits at or behind the origin, such as a neighbouring side's shared endpoint, are
            // ignored, and so are hits off the side (u outside 0..1).
            var offset = a - origin;
            double distance = Cross(offset, s) / denominator;
            double parameter = Cross(offset, inward) / denominator;
            if (distance <= EpsilonMm || parameter < 0 || parameter > 1)
                continue;

            bestDistance = System.Math.Min(bestDistance, distance);
        }

        return bestDistance;
    }

    /// <summary>
    /// Only the sign is used, to find the ring's winding.
    /// </summary>
    private static double SignedArea(Point2D[] ring)
    {
        double area = 0;
        for (int i = 0; i < ring.Length; i++)
        {
            var current = ring[i];
            var next = ring[(i + 1) % ring.Length];
            area += current.X * next.Y - next.X * current.Y;
        }

        return area / 2.0;
    }

    private static double Cross(Vector2D left, Vector2D right)
        => left.X * right.Y - left.Y * right.X;
}
