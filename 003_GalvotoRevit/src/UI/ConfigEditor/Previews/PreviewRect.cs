namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>
/// Device-independent axis-aligned box holding the subject of a preview.
/// </summary>
public readonly record struct PreviewRect(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>A rectangle holding nothing.</summary>
    public static PreviewRect Empty { get; } = new(
        double.PositiveInfinity, double.PositiveInfinity,
        double.NegativeInfinity, double.NegativeInfinity);

    /// <summary>
    /// Negated comparisons make NaN edges count as empty too; a single point, with Max equal to
    /// Min, is not empty.
    /// </summary>
    public bool IsEmpty => !(MaxX >= MinX) || !(MaxY >= MinY);

    public double Width => IsEmpty ? 0d : MaxX - MinX;
    public double Height => IsEmpty ? 0d : MaxY - MinY;

    /// <summary>Middle of the box.</summary>
    public PreviewPoint Center => new((MinX + MaxX) / 2d, (MinY + MaxY) / 2d);

    /// <summary>
    /// No empty check is needed, because the infinite edges of Empty give way: Empty.Include((2,
    /// 3)) is (2, 3, 2, 3).
    /// </summary>
    public PreviewRect Include(PreviewPoint point) => new(
        Math.Min(MinX, point.X), Math.Min(MinY, point.Y),
        Math.Max(MaxX, point.X), Math.Max(MaxY, point.Y));

    public PreviewRect Union(PreviewRect other)
    {
        // Any inverted box is dropped here, not only Empty, so its edges never stretch the result.
        if (IsEmpty)
        {
            return other;
        }

        if (other.IsEmpty)
        {
            return this;
        }

        return new PreviewRect(
            Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
    }

    /// <summary>Shared part of two boxes; empty wherever one sits wholly outside the other.</summary>
    public PreviewRect Intersect(PreviewRect other)
    {
        if (IsEmpty || other.IsEmpty)
        {
            return Empty;
        }

        // Disjoint boxes come out inverted and so empty: (0, 0, 1, 1) with (2, 0, 3, 1) gives MinX
        // 2 and MaxX 1.
        return new PreviewRect(
            Math.Max(MinX, other.MinX), Math.Max(MinY, other.MinY),
            Math.Min(MaxX, other.MaxX), Math.Min(MaxY, other.MaxY));
    }

    /// <summary>Edges are inclusive.</summary>
    public bool Contains(PreviewPoint point) =>
        !IsEmpty && point.X >= MinX && point.X <= MaxX && point.Y >= MinY && point.Y <= MaxY;
}
