/*
 * Compares slopes by angle, not by ratio: rise 3 over run 1000 is about 0.17 degrees and counts as
 * flat, while rise 4 is about 0.23 and does not.
 */
namespace Galvoto.Compute.Elements;

public static class SlopeTolerance
{
    public const double Degrees = 0.2;

    public static bool AreSame(double riseOverRunA, double riseOverRunB, double degrees = Degrees)
        => Math.Abs((Math.Atan(riseOverRunA) - Math.Atan(riseOverRunB)) * 180.0 / Math.PI) <= degrees;

    /// <summary>
    /// A run of zero or less is never flat.
    /// </summary>
    public static bool IsFlat(double riseMm, double planRunMm, double degrees = Degrees)
        => planRunMm > 0 && AreSame(riseMm / planRunMm, 0.0, degrees);
}
