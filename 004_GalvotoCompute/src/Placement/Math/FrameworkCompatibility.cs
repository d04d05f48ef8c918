namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Stands in for Math.Clamp, which .NET Framework 4.8 lacks.
/// </summary>
public static class FrameworkCompatibility
{
    public static double Clamp(double value, double min, double max)
        => value < min ? min : value > max ? max : value;

    public static int Clamp(int value, int min, int max)
        => value < min ? min : value > max ? max : value;
}
