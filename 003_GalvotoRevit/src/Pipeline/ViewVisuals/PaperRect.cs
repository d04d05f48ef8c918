using System;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>
/// An axis-aligned rectangle in a view's paper-space frame.
///
/// <para>
/// This is the one notion of "visible portion of the view" the whole visualisation
/// pipeline shares. The export filter tests elements against it by bounding-box
/// intersection, and the converter takes one from each element's segments and
/// unions them into a view total - so the two must agree on which rectangle they
/// mean.
/// </para>
/// </summary>
internal readonly record struct PaperRect(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>The empty rectangle: absorbs whatever is included into it.</summary>
    public static PaperRect Empty { get; } = new(
        double.PositiveInfinity,
        double.PositiveInfinity,
        double.NegativeInfinity,
        double.NegativeInfinity);

    /// <summary>
    /// Negated comparisons make NaN bounds count as empty too. Empty has Min &gt; Max on both axes.
    /// </summary>
    public bool IsEmpty => !(MinX <= MaxX) || !(MinY <= MaxY);

    /// <summary>
    /// An empty rectangle reports 0 instead of a product of infinities.
    /// </summary>
    public double Area => IsEmpty ? 0 : (MaxX - MinX) * (MaxY - MinY);

    /// <summary>This rectangle widened to cover one point.</summary>
    public readonly PaperRect Include(double x, double y) => new(
        Math.Min(MinX, x),
        Math.Min(MinY, y),
        Math.Max(MaxX, x),
        Math.Max(MaxY, y));

    public readonly PaperRect Union(PaperRect o)
    {
        // Union with an empty side returns the other side unchanged, so Empty is its identity.
        if (o.IsEmpty)
        {
            return this;
        }

        if (IsEmpty)
        {
            return o;
        }

        return new PaperRect(
            Math.Min(MinX, o.MinX),
            Math.Min(MinY, o.MinY),
            Math.Max(MaxX, o.MaxX),
            Math.Max(MaxY, o.MaxY));
    }

    /// <summary>
    /// Empty stays empty, because inflating infinite bounds would not change them.
    /// </summary>
    public readonly PaperRect Inflate(double d) => IsEmpty ? this : new(MinX - d, MinY - d, MaxX + d, MaxY + d);

    /// <summary>
    /// Shared edges count as intersecting. An empty rectangle never intersects anything.
    /// </summary>
    public bool Intersects(PaperRect o) =>
        !IsEmpty && !o.IsEmpty && MaxX >= o.MinX && MinX <= o.MaxX && MaxY >= o.MinY && MinY <= o.MaxY;

    public readonly bool Contains(double x, double y) => x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

    /// <summary>
    /// A buffer with no stored segments maps to Empty.
    /// </summary>
    public static PaperRect Of(ViewVisualSegmentBuffer b) =>
        b.HasBounds ? new PaperRect(b.MinX, b.MinY, b.MaxX, b.MaxY) : Empty;
}
