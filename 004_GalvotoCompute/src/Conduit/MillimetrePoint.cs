/*
 * Point arithmetic in millimetres: moving a point by a vector, adding or scaling points
 * componentwise, and subtracting points into a vector.
 */
namespace Galvoto.Compute.Conduit;

/// <summary>A position in model space, in millimetres.</summary>
public readonly record struct MillimetrePoint(double X, double Y, double Z)
{
    /// <summary>
    /// Moves the point by the vector; e.g. (1, 2, 3) plus (10, 0, 0) gives (11, 2, 3).
    /// </summary>
    public static MillimetrePoint operator +(MillimetrePoint point, MillimetreVector vector) =>
        new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);

    /// <summary>
    /// Adds two positions componentwise; with scaling below, (p + q) * 0.5 gives their midpoint.
    /// </summary>
    public static MillimetrePoint operator +(MillimetrePoint left, MillimetrePoint right) =>
        new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

    public static MillimetrePoint operator *(MillimetrePoint point, double scale) =>
        new(point.X * scale, point.Y * scale, point.Z * scale);

    /// <summary>The vector running from <paramref name="start"/> to <paramref name="end"/>.</summary>
    public static MillimetreVector operator -(MillimetrePoint end, MillimetrePoint start) =>
        new(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
}
