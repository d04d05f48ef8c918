/*
 * Reduces a polyline to fewer points with Ramer-Douglas-Peucker. Starting from the first and last
 * points, it keeps the interior point farthest from the chord between them when that distance
 * exceeds epsilon, then repeats on both halves. Kept indices collect in one shared list, which is
 * sorted at the end so the output follows the input order.
 */
namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Ramer-Douglas-Peucker path simplification algorithm.
/// </summary>
public static class PathSimplifier
{
    /// <summary>
    /// Simplifies a path using RDP algorithm.
    /// </summary>
    /// <param name="points">Input points.</param>
    /// <param name="epsilon">Maximum distance tolerance.</param>
    /// <returns>Simplified path.</returns>
    public static List<Point2D> Simplify(IReadOnlyList<Point2D> points, double epsilon)
    {
        // Fewer than three points cannot be simplified, so a copy is returned, and null gives an
        // empty list.
        if (points == null || points.Count < 3)
        {
            return points?.ToList() ?? [];
        }

        var firstIndex = 0;
        var lastIndex = points.Count - 1;
        var indexToKeep = new List<int> { firstIndex, lastIndex };

        // Handle closed contours
        while (points[firstIndex].Equals(points[lastIndex]) && lastIndex > firstIndex)
        {
            lastIndex--;
        }

        // Trailing points equal to the first are stepped over so the chord does not have zero
        // length. The trimmed end is kept along with the original last point, so a closed contour
        // stays closed in the output.
        if (lastIndex > firstIndex && lastIndex != points.Count - 1)
        {
            indexToKeep.Add(lastIndex);
        }

        SimplifyRecursive(points, firstIndex, lastIndex, epsilon, indexToKeep);
        indexToKeep.Sort();

        return [.. indexToKeep.Select(i => points[i])];
    }

    private static void SimplifyRecursive(
        IReadOnlyList<Point2D> points,
        int firstIndex,
        int lastIndex,
        double epsilon,
        List<int> indexToKeep)
    {
        var maxDist = 0.0;
        var maxIndex = 0;

        // Only strictly interior indices are scanned, so an endpoint is never added a second time.
        for (var i = firstIndex + 1; i < lastIndex; i++)
        {
            var dist = PerpendicularDistance(points[i], points[firstIndex], points[lastIndex]);
            if (dist > maxDist)
            {
                maxDist = dist;
                maxIndex = i;
            }
        }

        // maxIndex stays 0 when no interior point lies off the chord, which ends this branch of
        // the recursion.
        if (maxDist > epsilon && maxIndex != 0)
        {
            indexToKeep.Add(maxIndex);
            SimplifyRecursive(points, firstIndex, maxIndex, epsilon, indexToKeep);
            SimplifyRecursive(points, maxIndex, lastIndex, epsilon, indexToKeep);
        }
    }

    private static double PerpendicularDistance(Point2D pt, Point2D lineStart, Point2D lineEnd)
    {
        var dx = lineEnd.X - lineStart.X;
        var dy = lineEnd.Y - lineStart.Y;

        var lineLength = System.Math.Sqrt(dx * dx + dy * dy);
        // A chord shorter than 1e-6 has no usable direction, so the plain distance to its start is
        // returned instead.
        if (lineLength < 1e-6)
        {
            var diffX = pt.X - lineStart.X;
            var diffY = pt.Y - lineStart.Y;
            return System.Math.Sqrt(diffX * diffX + diffY * diffY);
        }

        var diffX2 = pt.X - lineStart.X;
        var diffY2 = pt.Y - lineStart.Y;
        // The cross product magnitude is twice the triangle's area, so dividing by the base gives
        // the height. For chord (0,0)-(4,0) and point (1,3) this is |4·3 − 0·1| / 4 = 3.
        return System.Math.Abs(dx * diffY2 - dy * diffX2) / lineLength;
    }
}
