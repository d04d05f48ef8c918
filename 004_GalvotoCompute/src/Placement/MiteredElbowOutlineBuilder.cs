/*
 * Builds a six-point outline for a bend made of two straight legs, each with its own width. It
 * first intersects the two leg centrelines to find the apex. It then offsets each leg by half its
 * width and returns the edge points at a and b, joined through the offset corner and that corner
 * mirrored through the apex. It returns null instead of an outline when a direction is missing, a
 * width is not positive, the legs are near parallel, a leg is shorter than 100 from the apex, or
 * the corner falls outside a leg.
 */
using Galvoto.Compute.Placement.Math;
using M = System.Math;

namespace Galvoto.Compute.Placement;

internal static class MiteredElbowOutlineBuilder
{
    internal static Point2D[]? Build(
        Point2D a,
        Vector2D? da,
        double widthA,
        Point2D b,
        Vector2D? db,
        double widthB)
    {
        double Cross(Vector2D u, Vector2D v) => u.X * v.Y - u.Y * v.X;

        var ha = widthA / 2d;
        var hb = widthB / 2d;
        if (!da.HasValue || !db.HasValue || ha <= 0d || hb <= 0d)
        {
            return null;
        }

        var d = Cross(da.Value, db.Value);
        if (M.Abs(d) < 0.000001d)
        {
            return null;
        }

        // Solving a + t·da = b + s·db with 2D cross products gives t = cross(b − a, db) /
        // cross(da, db), where the divisor is the d already checked against near-zero.
        var apex = a + da.Value * (Cross(b - a, db.Value) / d);
        var sa = a - apex;
        var sb = b - apex;
        if (sa.Length < 100d || sb.Length < 100d)
        {
            return null;
        }

        var ua = sa.Normalize();
        var ub = sb.Normalize();
        var c = Cross(ua, ub);
        var outerA = ua.Rotate90CCW() * M.Sign(c);
        var outerB = ub.Rotate90CW() * M.Sign(c);

        // The offset edges of both legs meet at the inner corner.
        var outerCornerA = apex + outerA * ha;
        var outerCornerB = apex + outerB * hb;
        var innerCorner = outerCornerA + ua * (Cross(outerCornerB - outerCornerA, ub) / c);

        // The corner must lie within both legs.
        var apexOffset = innerCorner - apex;
        if (M.Abs(apexOffset.DotProduct(ua)) >= sa.Length ||
            M.Abs(apexOffset.DotProduct(ub)) >= sb.Length)
        {
            return null;
        }

        // The opposite corner is the inner corner mirrored through the apex.
        var innerCornerReflex = apex - apexOffset;
        return
        [
            a - outerA * ha,
            a + outerA * ha,
            innerCorner,
            b + outerB * hb,
            b - outerB * hb,
            innerCornerReflex
        ];
    }
}
