/*
 * Turns one view-space element snapshot into placement geometry in a fixed order. First it drops
 * body rings with fewer than three vertices, rejects any non-finite coordinate, keeps each
 * vertex's (X, Y) position and passes the kept rings to PolygonUnion2D.Union. Then it takes the
 * axis-aligned bounds of the result and picks an anchor by slicing the footprint horizontally.
 * TryBuild returns false when no ring survives or when no slice gives a contained midpoint, and
 * only then leaves the output null.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Converts one view-space element geometry snapshot into placement geometry.
/// </summary>
public static class PlacementGeometryBuilder
{
    /// <summary>
    /// Tolerance used both to ignore near-equal vertex heights and to require a slice to be
    /// measurably wider than the current best.
    /// </summary>
    private const double MinimumSliceWidthMm = 0.000000001;

    /// <summary>
    /// Builds placement geometry from one view-space element snapshot.
    /// </summary>
    /// <param name="elementGeometry">
    /// View-space element geometry. Body regions carry view ordering
    /// with (X, Y, DepthMm) and are projected onto a (X, Y) plane.
    /// </param>
    /// <param name="placementGeometry">
    /// Set when projection succeeds and produces a non-empty projected footprint
    /// with an interior anchor point.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="elementGeometry"/> is null.
    /// </exception>
    public static bool TryBuild(
        ElementViewGeometry elementGeometry,
        out PlacementGeometry? placementGeometry)
    {
        if (elementGeometry is null)
        {
            throw new ArgumentNullException(nameof(elementGeometry));
        }

        // Cleared up front so every early false return leaves the out value null.
        placementGeometry = null;
        var occupiedRegions = BuildOccupiedRegions(elementGeometry.BodyRegions);
        // Empty when every ring was null or had fewer than three vertices, or when the union
        // produced nothing.
        if (occupiedRegions.Count == 0)
        {
            return false;
        }

        var bounds = ComputeBounds(occupiedRegions);
        if (!TryChooseVisibleAnchor(occupiedRegions, bounds, out var anchor))
        {
            return false;
        }

        placementGeometry = new PlacementGeometry(
            elementGeometry.ElementId,
            occupiedRegions,
            bounds,
            anchor);
        return true;
    }

    private static IReadOnlyList<IReadOnlyList<Point2D>>
        BuildOccupiedRegions(
            IReadOnlyList<IReadOnlyList<ViewPointMm>> bodyRegions)
    {
        // A null list throws, while null or degenerate rings inside it are only skipped.
        if (bodyRegions is null)
        {
            throw new ArgumentException(
                "PlacementGeometryBuilder: body regions cannot be null.",
                nameof(bodyRegions));
        }

        var regions = new List<IReadOnlyList<Point2D>>(bodyRegions.Count);

        foreach (var ring in bodyRegions)
        {
            if (ring is null || ring.Count < 3)
            {
                continue;
            }

            var ringPoints = new Point2D[ring.Count];
            for (var index = 0; index < ring.Count; index++)
            {
                var point = ring[index];
                // Depth is checked even though only the planar position is kept, so a bad depth
                // value still rejects the whole snapshot.
                if (!IsFinite(point.X) || !IsFinite(point.Y)
                    || !IsFinite(point.DepthMm))
                {
                    throw new ArgumentException(
                        "PlacementGeometryBuilder: body vertices must be finite.",
                        nameof(bodyRegions));
                }

                ringPoints[index] = point.Position;
            }

            regions.Add(ringPoints);
        }

        // The union is only called when at least one ring survived.
        return regions.Count == 0
            ? Array.Empty<IReadOnlyList<Point2D>>()
            : PolygonUnion2D.Union(regions);
    }

    private static Rect2D ComputeBounds(
        IReadOnlyList<IReadOnlyList<Point2D>> occupiedRegions)
    {
        // Seeded with infinities so the first point visited sets all four extremes.
        var minimumX = double.PositiveInfinity;
        var minimumY = double.PositiveInfinity;
        var maximumX = double.NegativeInfinity;
        var maximumY = double.NegativeInfinity;

        foreach (var ring in occupiedRegions)
        {
            foreach (var point in ring)
            {
                minimumX = System.Math.Min(minimumX, point.X);
                minimumY = System.Math.Min(minimumY, point.Y);
                maximumX = System.Math.Max(maximumX, point.X);
                maximumY = System.Math.Max(maximumY, point.Y);
            }
        }

        return new Rect2D(minimumX, minimumY, maximumX, maximumY);
    }

    private static bool TryChooseVisibleAnchor(
        IReadOnlyList<IReadOnlyList<Point2D>> occupiedRegions,
        Rect2D bounds,
        out Point2D anchor)
    {
        anchor = default;

        // Sample heights are the bounds centre plus the midpoint of each gap between consecutive
        // distinct vertex Ys. For vertex Ys 0, 2 and 10 the samples are 5 (centre), then 1 and 6.
        var sampleYs = new List<double> { bounds.Center.Y };
        var distinctYs = occupiedRegions
            .SelectMany(ring => ring)
            .Select(point => point.Y)
            .Distinct()
            .OrderBy(value => value)
            .ToArray();

        for (var index = 0; index + 1 < distinctYs.Length; index++)
        {
            if (distinctYs[index + 1] - distinctYs[index]
                <= MinimumSliceWidthMm)
            {
                continue;
            }

            // Midpoints lie strictly between vertex heights, so these slices never pass through a
            // vertex.
            sampleYs.Add((distinctYs[index] + distinctYs[index + 1]) / 2.0);
        }

        var widestWidth = 0.0;
        foreach (var y in sampleYs.Distinct())
        {
            foreach (var (minimumX, maximumX) in PolygonUnion2D.Slice(
                occupiedRegions,
                vertical: false,
                position: y))
            {
                var width = maximumX - minimumX;
                // A span must beat the current best by more than the tolerance, so on near-ties
                // the earlier sample wins, and the centre height is tried first.
                if (width <= widestWidth + MinimumSliceWidthMm)
                {
                    continue;
                }

                var candidate = new Point2D(
                    (minimumX + maximumX) / 2.0,
                    y);
                // The span midpoint is kept only if the footprint contains it.
                if (!PolygonUnion2D.ContainsPoint(
                    occupiedRegions, candidate))
                {
                    continue;
                }

                widestWidth = width;
                anchor = candidate;
            }
        }

        // False when no contained span was wider than the tolerance.
        return widestWidth > MinimumSliceWidthMm;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
