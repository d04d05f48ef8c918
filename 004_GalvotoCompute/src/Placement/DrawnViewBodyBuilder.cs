/*
 * Builds a rectangular view body from drawn 2D points: the bounding box of the finite points is
 * set at mid-depth, clipped to the display limits, and returned as element geometry, or null when
 * degenerate or fully clipped.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public static class DrawnViewBodyBuilder
{
    /// <summary>
    /// A width or height below this, in millimetres, rejects the body.
    /// </summary>
    internal const double MinimumBodyExtentMm = 0.5;

    public static ElementViewGeometry? TryBuildRectangle(
        ElementKey elementId,
        IEnumerable<Point2D> drawnPointsMm,
        ViewModelDisplayLimits limits)
    {
        if (drawnPointsMm is null)
            throw new ArgumentNullException (nameof (drawnPointsMm));
        if (limits is null)
            throw new ArgumentNullException (nameof (limits));

        // Infinite seeds let the first finite point set all four bounds.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        foreach (var point in drawnPointsMm)
        {
            // NaN or infinite coordinates are skipped so they cannot corrupt the bounds.
            if (!IsFinite (point.X) || !IsFinite (point.Y))
                continue;

            minX = System.Math.Min (minX, point.X);
            minY = System.Math.Min (minY, point.Y);
            maxX = System.Math.Max (maxX, point.X);
            maxY = System.Math.Max (maxY, point.Y);
        }

        // An infinite minX means no finite point was seen, which includes an empty sequence.
        if (!IsFinite (minX) || maxX - minX < MinimumBodyExtentMm ||
            maxY - minY < MinimumBodyExtentMm)
            return null;

        var depth = limits.DepthRange;
        // E.g. depths 10 and 30 place the rectangle at 20.
        var centerDepth = (depth.MinimumDepthMm + depth.MaximumDepthMm) / 2d;
        var surface = ViewGeometryBuilder.ClipPolygonToModelDisplayLimits(
        [
            new ViewPointMm (minX, minY, centerDepth),
            new ViewPointMm (maxX, minY, centerDepth),
            new ViewPointMm (maxX, maxY, centerDepth),
            new ViewPointMm (minX, maxY, centerDepth),
        ],
            limits);

        // An empty clipped polygon yields null instead of an empty geometry.
        return surface.Count == 0 ? null : new ElementViewGeometry (elementId,
            surface);
    }

    private static bool IsFinite(double value)
        => !double.IsNaN (value) && !double.IsInfinity (value);
}
