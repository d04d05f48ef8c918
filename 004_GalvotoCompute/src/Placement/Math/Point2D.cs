/*
 * Immutable point with vector arithmetic: adding or subtracting a Vector2D moves the point, and
 * subtracting two points gives the Vector2D between them. Add and Subtract mirror these operators.
 */
namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Immutable 2D point.
/// </summary>
public readonly record struct Point2D(double X, double Y)
{
    public static Point2D operator +(Point2D p, Vector2D v) => new(p.X + v.X, p.Y + v.Y);

    public static Point2D operator -(Point2D p, Vector2D v) => new(p.X - v.X, p.Y - v.Y);

    public static Vector2D operator -(Point2D a, Point2D b) => new(a.X - b.X, a.Y - b.Y);

    public Point2D Add(Vector2D v) => new(X + v.X, Y + v.Y);

    public Vector2D Subtract(Point2D p2) => new(X - p2.X, Y - p2.Y);
}
