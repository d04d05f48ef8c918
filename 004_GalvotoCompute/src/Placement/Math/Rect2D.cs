/*
 * Immutable axis-aligned box given by its min and max corners. It can be built from a center and
 * size or from two corners in any order, and can then be grown or tested for overlap.
 */
namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Represents an axis-aligned bounding box.
/// </summary>
public readonly record struct Rect2D(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public Point2D Center => new(MinX + Width / 2, MinY + Height / 2);

    public static Rect2D Create(Point2D center, double width, double height)
    {
        var halfWidth = width / 2;
        var halfHeight = height / 2;
        return new Rect2D(
            center.X - halfWidth,
            center.Y - halfHeight,
            center.X + halfWidth,
            center.Y + halfHeight);
    }

    public static Rect2D FromPoints(Point2D p1, Point2D p2)
    {
        return new Rect2D(
            System.Math.Min(p1.X, p2.X),
            System.Math.Min(p1.Y, p2.Y),
            System.Math.Max(p1.X, p2.X),
            System.Math.Max(p1.Y, p2.Y));
    }

    /// <summary>
    /// A negative amount shrinks the box on every side.
    /// </summary>
    public Rect2D Inflate(double amount)
    {
        return new Rect2D(
            MinX - amount,
            MinY - amount,
            MaxX + amount,
            MaxY + amount);
    }

    /// <summary>
    /// The comparisons are strict, so boxes that only share an edge or a corner do not intersect.
    /// </summary>
    public bool Intersects(Rect2D other)
    {
        return MinX < other.MaxX &&
               MaxX > other.MinX &&
               MinY < other.MaxY &&
               MaxY > other.MinY;
    }
}
