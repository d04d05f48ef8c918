/*
 * Turns the measured view-space points of one tag into a size, a center, a reading axis and a
 * text-angle correction. TryResolve first reduces the points to a convex hull. It then picks a
 * reading axis: the caller's direction when one is given, otherwise +X under the fallback flag or
 * for a nearly square footprint. Next it projects the hull onto that axis and its perpendicular to
 * get extents and a center. Last, it turns the axis into an angle in (-π/2, π/2]. Each stage
 * reports failure through a bool and a reason string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Converts exact measured view-space points into the tag footprint's own size.
///
/// <para>The measurement keeps the dimension scale and every rotation from the
/// view transform. The resolver only chooses the tag's principal axes: the
/// known horizontal reading axis when available, otherwise the first local
/// axis. That axis is not emitted as a local footprint rotation; it becomes the
/// direction to send back into the view's text-angle convention.</para>
/// </summary>
public static partial class TagOrientationCalibrationResolver
{
    /// <summary>
    /// Builds a view calibration from exact full-footprint visual points.
    /// </summary>
    public static bool TryResolve(
        IReadOnlyList<Point2D> exactVisualPoints,
        Vector2D? readingDirectionInView,
        out TagOrientationCalibration calibration,
        out string failureReason,
        bool allowZeroRotationFallback = false)
    {
        // The out values are set first, so every early return leaves calibration at default and a
        // non-null reason.
        calibration = default;
        failureReason = string.Empty;

        // A null list fails the same way as one with too few points.
        if (exactVisualPoints is null || exactVisualPoints.Count < 3)
        {
            failureReason = "fewer than three exact visual points were measured";
            return false;
        }

        IReadOnlyList<Point2D> hull = BuildConvexHull(exactVisualPoints);
        // The hull drops near-duplicate and collinear points, so four distinct points on one line
        // leave a two-point hull and fail here.
        if (hull.Count < 3)
        {
            failureReason = "the measured visual points do not form a two-dimensional footprint";
            return false;
        }

        if (!TryResolveReadingAxis(
                hull,
                readingDirectionInView,
                allowZeroRotationFallback,
                out Vector2D readingAxis))
        {
            failureReason = "the tag's text direction could not be read";
            return false;
        }

        // On failure the reason string comes straight from the measuring step.
        if (!TryMeasureInReadingFrame(
                hull,
                readingAxis,
                out TagSize size,
                out Point2D centerInView,
                out failureReason))
        {
            return false;
        }

        // Negating the axis angle gives the rotation that brings the axis onto +X; for axis (0.6,
        // -0.8), atan2 gives -0.927, so the correction is 0.927 radians, and the +X fallback gives
        // 0.
        double rotationCorrection = NormalizeUndirectedAngle(
            -System.Math.Atan2(readingAxis.Y, readingAxis.X));

        calibration = new TagOrientationCalibration(
            size,
            centerInView,
            readingAxis,
            rotationCorrection);
        return true;
    }

    private static bool TryResolveReadingAxis(
        IReadOnlyList<Point2D> hull,
        Vector2D? readingDirectionInView,
        bool allowZeroRotationFallback,
        out Vector2D readingAxis)
    {
        // A given direction wins whenever its length exceeds the tolerance; its sign is folded, so
        // opposite directions yield the same axis.
        if (readingDirectionInView is Vector2D preferred && preferred.Length > PointTolerance)
        {
            readingAxis = NormalizeUndirectedAxis(preferred);
            return true;
        }

        // Without a usable direction, +X is returned as-is under the fallback flag; otherwise +X
        // is accepted only for a nearly square hull.
        readingAxis = new Vector2D(1, 0);
        if (allowZeroRotationFallback)
        {
            return true;
        }

        OBB obb = OBB.FromConvexPolygon(hull);
        double width = obb.ExtentX * 2;
        double height = obb.ExtentY * 2;
        double larger = System.Math.Max(width, height);
        double smaller = System.Math.Min(width, height);

        // A square footprint has no distinguishable width/height without text.
        // Using its local X axis would make the calibration depend on corner
        // order (+90/-90°), which is not measurement.
        return larger - smaller <= larger * SquareToleranceRatio;
    }

    private static bool TryMeasureInReadingFrame(
        IReadOnlyList<Point2D> hull,
        Vector2D readingAxis,
        out TagSize size,
        out Point2D centerInView,
        out string failureReason)
    {
        size = default;
        centerInView = default;
        failureReason = string.Empty;

        // The axis is unit length, and ortho is it turned 90° CCW, so the dot products below are
        // coordinates in the reading frame.
        Vector2D ortho = readingAxis.Rotate90CCW();
        double minA = double.MaxValue;
        double maxA = double.MinValue;
        double minB = double.MaxValue;
        double maxB = double.MinValue;

        foreach (Point2D point in hull)
        {
            double a = point.X * readingAxis.X + point.Y * readingAxis.Y;
            double b = point.X * ortho.X + point.Y * ortho.Y;
            minA = System.Math.Min(minA, a);
            maxA = System.Math.Max(maxA, a);
            minB = System.Math.Min(minB, b);
            maxB = System.Math.Max(maxB, b);
        }

        // For hull (0,0),(2,0),(2,1),(0,1) on axis (1,0), width is 2, height is 1 and the center
        // is (1, 0.5).
        double width = maxA - minA;
        double height = maxB - minB;
        if (width <= PointTolerance || height <= PointTolerance)
        {
            failureReason = "the measured visual footprint has a zero width or height";
            return false;
        }

        double centerA = (minA + maxA) / 2;
        double centerB = (minB + maxB) / 2;
        size = new TagSize(width, height);
        // Maps the frame midpoint back to view space; this is exact only because the axis and
        // ortho are orthonormal.
        centerInView = new Point2D(
            centerA * readingAxis.X + centerB * ortho.X,
            centerA * readingAxis.Y + centerB * ortho.Y);
        return true;
    }

    /// <summary>
    /// Picks the one sign per undirected axis that has positive X, or that points in -Y when X is
    /// near zero: (-3,4) becomes (0.6,-0.8), and (0,2) becomes (0,-1).
    /// </summary>
    private static Vector2D NormalizeUndirectedAxis(Vector2D axis)
    {
        Vector2D normalized = axis.Normalize();
        bool flip = normalized.X < -PointTolerance
            || (System.Math.Abs(normalized.X) <= PointTolerance && normalized.Y > 0);
        return flip ? new Vector2D(-normalized.X, -normalized.Y) : normalized;
    }

    /// <summary>
    /// Angles π apart describe the same undirected axis, so they fold into (-π/2, π/2]; for
    /// example, 2.0 becomes about -1.14.
    /// </summary>
    private static double NormalizeUndirectedAngle(double angleRadians)
    {
        const double Pi = System.Math.PI;
        const double HalfPi = Pi / 2;

        while (angleRadians > HalfPi)
        {
            angleRadians -= Pi;
        }

        while (angleRadians <= -HalfPi)
        {
            angleRadians += Pi;
        }

        return angleRadians;
    }

    /// <summary>
    /// Monotone chain: sorted points build a lower and an upper chain. A point is popped when the
    /// turn is clockwise or collinear within tolerance, so the result is counterclockwise with no
    /// collinear vertices.
    /// </summary>
    private static IReadOnlyList<Point2D> BuildConvexHull(IReadOnlyList<Point2D> points)
    {
        List<Point2D> sorted = points
            .OrderBy(point => point.X)
            .ThenBy(point => point.Y)
            .ToList();

        if (sorted.Count <= 1)
        {
            return sorted;
        }

        var unique = new List<Point2D>(sorted.Count);
        foreach (Point2D point in sorted)
        {
            // Duplicates are found only against the last kept point in sort order.
            if (unique.Count == 0
                || System.Math.Abs(point.X - unique[^1].X) > PointTolerance
                || System.Math.Abs(point.Y - unique[^1].Y) > PointTolerance)
            {
                unique.Add(point);
            }
        }

        if (unique.Count <= 2)
        {
            return unique;
        }

        var lower = new List<Point2D>();
        foreach (Point2D point in unique)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], point) <= PointTolerance)
            {
                lower.RemoveAt(lower.Count - 1);
            }
            lower.Add(point);
        }

        var upper = new List<Point2D>();
        for (int i = unique.Count - 1; i >= 0; i--)
        {
            Point2D point = unique[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], point) <= PointTolerance)
            {
                upper.RemoveAt(upper.Count - 1);
            }
            upper.Add(point);
        }

        // Each chain's last point starts the other chain, so removing it stops the endpoints from
        // appearing twice.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }

    /// <summary>
    /// Positive when b lies left of the line from origin to a, which is a counterclockwise turn.
    /// </summary>
    private static double Cross(Point2D origin, Point2D a, Point2D b)
    {
        return (a.X - origin.X) * (b.Y - origin.Y)
            - (a.Y - origin.Y) * (b.X - origin.X);
    }
}
