/*
 * Decides whether a plan outline is round, rectangular or neither by comparing it with its
 * oriented bounding box rather than with fixed sizes. Classify rejects outlines with fewer than
 * three points or a box with a near-zero side. It tests roundness first, and only then compares
 * the outline's area with the box area.
 */
using System.Collections.Generic;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Classifies air-terminal plan outlines as round or rectangular without a fixed absolute size threshold.
/// </summary>
internal static class AirTerminalPlanShapeClassifier
{
    private const int MinimumCircularVertexCount = 8;
    private const double MinimumCircularAspectRatio = 0.95;
    private const double MaximumCircularRadiusRatio = 1.05;
    private const double MinimumRectangularFillRatio = 0.98;
    private const double Epsilon = 1e-9;

    internal static ShapeClassification Classify(IReadOnlyList<Point2D> planOutline)
    {
        if (planOutline is null || planOutline.Count < 3)
            return ShapeClassification.Other;

        var bounds = OBB.FromConvexPolygon(planOutline);
        double width = bounds.ExtentX * 2d;
        double height = bounds.ExtentY * 2d;
        if (width <= Epsilon || height <= Epsilon)
            return ShapeClassification.Other;

        if (IsCircular(planOutline, bounds, width, height))
            return ShapeClassification.Round;

        double boundsArea = width * height;
        double outlineArea = ComputeArea(planOutline);
        return outlineArea / boundsArea >= MinimumRectangularFillRatio
            ? ShapeClassification.Rectangular
            : ShapeClassification.Other;
    }

    private static bool IsCircular(
        IReadOnlyList<Point2D> planOutline,
        OBB bounds,
        double width,
        double height)
    {
        if (planOutline.Count < MinimumCircularVertexCount)
            return false;

        // This is the shorter side over the longer one. For example, 9.6 / 10 = 0.96 passes, while
        // 9 / 10 = 0.9 fails.
        if (System.Math.Min(width, height) / System.Math.Max(width, height) < MinimumCircularAspectRatio)
            return false;

        double minimumRadius = double.PositiveInfinity;
        double maximumRadius = 0d;
        foreach (Point2D point in planOutline)
        {
            double radius = (point - bounds.Center).Length;
            minimumRadius = System.Math.Min(minimumRadius, radius);
            maximumRadius = System.Math.Max(maximumRadius, radius);
        }

        // The minimum-radius check avoids dividing by zero when a vertex lies on the centre. Radii
        // from 5 to 5.2 give 1.04 and count as round.
        return minimumRadius > Epsilon && maximumRadius / minimumRadius <= MaximumCircularRadiusRatio;
    }

    private static double ComputeArea(IReadOnlyList<Point2D> polygon)
    {
        double signedArea = 0d;
        for (int index = 0; index < polygon.Count; index++)
        {
            Point2D first = polygon[index];
            // The modulo pairs the last vertex with the first, which closes the polygon.
            Point2D second = polygon[(index + 1) % polygon.Count];
            signedArea += first.X * second.Y - second.X * first.Y;
        }

        // Abs makes the area the same for clockwise and counter-clockwise vertex order.
        return System.Math.Abs(signedArea) / 2d;
    }
}
