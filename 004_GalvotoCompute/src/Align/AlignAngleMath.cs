/*
 * Angle helpers for alignment: they turn XY directions into radians, wrap angles into signed or
 * positive ranges, and measure turns between directed or undirected lines. Readable-tag
 * normalization and view projection go through PlacementSemanticFrameResolver.
 */
using Galvoto.Compute.Placement;
using Vector2D = Galvoto.Compute.Placement.Math.Vector2D;

namespace Galvoto.Compute.Align;

public static class AlignAngleMath
{
    public const double TwoPi = 2.0 * System.Math.PI;

    /// <summary>
    /// A direction whose components are both under 1e-12 in magnitude gives 0 rather than an Atan2
    /// angle of such tiny values.
    /// </summary>
    public static double ModelXyAngleRadians(double directionX, double directionY) =>
        IsNearZero(directionX) && IsNearZero(directionY) ? 0.0 : System.Math.Atan2(directionY, directionX);

    public static double XyLength(double directionX, double directionY) =>
        System.Math.Sqrt(directionX * directionX + directionY * directionY);

    /// <summary>Wraps an angle into (-pi, pi].</summary>
    public static double NormalizeSignedRadians(double radians)
    {
        // C# % keeps the dividend's sign, so wrapped first lies in (-2pi, 2pi); for example -3pi/2
        // stays -3pi/2, is at most -pi, and becomes pi/2.
        var wrapped = radians % TwoPi;
        if (wrapped <= -System.Math.PI) wrapped += TwoPi;
        else if (wrapped > System.Math.PI) wrapped -= TwoPi;
        return wrapped;
    }

    /// <summary>Wraps an angle into [0, 2pi).</summary>
    public static double NormalizePositiveRadians(double radians)
    {
        var wrapped = radians % TwoPi;
        // For example -pi/2 becomes 3pi/2.
        if (wrapped < 0.0) wrapped += TwoPi;
        return wrapped;
    }

    public static double NormalizeToTagReadableRadians(double radians) =>
        PlacementSemanticFrameResolver.NormalizeUndirectedViewAngleToReadableAngle(radians);

    public static double SignedDeltaRadians(double fromRadians, double toRadians) =>
        NormalizeSignedRadians(toRadians - fromRadians);

    /// <summary>The smaller turn to either direction of an undirected line.</summary>
    public static double SmallestUndirectedDeltaRadians(double fromRadians, double toRadians)
    {
        var direct = SignedDeltaRadians(fromRadians, toRadians);
        // Adding pi measures the turn to the reversed line. From 0 to 3pi/4 the direct turn is
        // 3pi/4 and the flipped turn is -pi/4, which is returned. The result is therefore never
        // larger than pi/2 in size.
        var flipped = SignedDeltaRadians(fromRadians, toRadians + System.Math.PI);
        // Ties keep the direct turn.
        return System.Math.Abs(direct) <= System.Math.Abs(flipped) ? direct : flipped;
    }

    public static double ProjectModelDirectionToViewAngleRadians(
        double modelDirectionX, double modelDirectionY,
        double viewRightX, double viewRightY,
        double viewUpX, double viewUpY)
    {
        var view = PlacementSemanticFrameResolver.ProjectModelVectorToView(
            new Vector2D(modelDirectionX, modelDirectionY),
            new Vector2D(viewRightX, viewRightY),
            new Vector2D(viewUpX, viewUpY));
        return IsNearZero(view.X) && IsNearZero(view.Y) ? 0.0 : System.Math.Atan2(view.Y, view.X);
    }

    private static bool IsNearZero(double value) => System.Math.Abs(value) < 1e-12;
}
