/*
 * Classifies a 2D hit as on the raw line, on the placed line, on both (ambiguous) or on neither.
 * It compares the hit's distance to each segment against maxHitDistanceFeet and also returns both
 * distances.
 */
namespace Galvoto.Compute.Align;

public static class AlignLineSpaceMath
{
    /// <summary>Decides whether a hit lies on the raw or the placed line, with both distances.</summary>
    public static (Space, double, double) Choose(
        Point hit, Point rawStart, Point rawEnd, Point placedStart, Point placedEnd, double maxHitDistanceFeet = 0.05)
    {
        var rawDistance = DistanceToSegment(hit, rawStart, rawEnd);
        var placedDistance = DistanceToSegment(hit, placedStart, placedEnd);
        var onRaw = rawDistance <= maxHitDistanceFeet;
        var onPlaced = placedDistance <= maxHitDistanceFeet;

        if (onRaw && onPlaced)
        {
            var rawDx = rawEnd.X - rawStart.X;
            var rawDy = rawEnd.Y - rawStart.Y;
            var placedDx = placedEnd.X - placedStart.X;
            var placedDy = placedEnd.Y - placedStart.Y;
            var lengths = System.Math.Sqrt((rawDx * rawDx + rawDy * rawDy) * (placedDx * placedDx + placedDy * placedDy));
            // With both lines in range, directions more than about 2.6 degrees apart (|cos| under
            // 0.999) are ambiguous. Near-parallel or reversed lines go on to the distance test.
            if (lengths > 1e-12 && System.Math.Abs((rawDx * placedDx + rawDy * placedDy) / lengths) < 0.999)
                return (Space.Ambiguous, rawDistance, placedDistance);
        }

        // Equal distances fall through to Raw.
        if (onPlaced && (!onRaw || placedDistance < rawDistance)) return (Space.Placed, rawDistance, placedDistance);
        if (onRaw) return (Space.Raw, rawDistance, placedDistance);
        return (Space.Unmatched, rawDistance, placedDistance);
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A zero-length segment is infinitely far away, so it never counts as hit.
        if (lengthSquared < 1e-12) return double.PositiveInfinity;

        // t clamps the projection to the segment; for a=(0,0), b=(2,0), p=(3,1), t is 1 and the
        // distance is sqrt(2).
        var t = System.Math.Max(0.0, System.Math.Min(1.0, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared));
        var offX = p.X - a.X - t * dx;
        var offY = p.Y - a.Y - t * dy;
        return System.Math.Sqrt(offX * offX + offY * offY);
    }

    public readonly record struct Point(double X, double Y);

    public enum Space { Unmatched, Raw, Placed, Ambiguous }
}
