using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Zones;

/// <summary>
/// Projects a world-space point into a zone's local (along, away) frame by
/// solving the two-axis linear system <c>point − anchor = along*axis + away*secondary</c>.
/// Unlike a single-axis dot, this is correct for diamond (rotated) zones whose primary and
/// secondary axes are both tilted off the screen grid.
/// </summary>
internal static class ZoneCoordinateProjection
{
    private const double DegenerateFrameEpsilon = 1e-9;

    internal static (double Along, double Away) ToLocalCoordinates(IZone zone, Point2D point)
    {
        return ToLocalCoordinates(point, zone.Anchor, zone.PrimaryAxisDirection, zone.SecondaryAxisDirection);
    }

    internal static (double Along, double Away) ToLocalCoordinates(
        Point2D point,
        Point2D anchor,
        Vector2D primaryAxis,
        Vector2D secondaryAxis)
    {
        Vector2D delta = point - anchor;
        // The cross product of the two axes is the system's determinant and is zero when they are
        // parallel.
        double determinant = Cross(primaryAxis, secondaryAxis);
        if (System.Math.Abs(determinant) <= DegenerateFrameEpsilon)
        {
            // Throwing here avoids dividing by a near-zero determinant, which would give huge or
            // infinite coordinates.
            throw new InvalidOperationException(
                "ZoneCoordinateProjection.ToLocalCoordinates: zone frame is degenerate. " +
                "Primary and secondary axes must not be parallel.");
        }

        // Cramer's rule. For example, with axes (1,0) and (0,1) and delta (3,4), the determinant
        // is 1, along is 3 and away is 4.
        double along = Cross(delta, secondaryAxis) / determinant;
        double away = Cross(primaryAxis, delta) / determinant;
        return (along, away);
    }

    private static double Cross(Vector2D a, Vector2D b)
    {
        return a.X * b.Y - a.Y * b.X;
    }
}
