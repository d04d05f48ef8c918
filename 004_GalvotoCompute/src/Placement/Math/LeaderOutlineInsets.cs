using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Distances by which the schematic leader's static label corners reach past the source elevation
/// outline, measured along the leader's reading axis and the axis across it. Each value is zero or
/// positive.
/// </summary>
public readonly record struct LeaderOutlineInsets(
    double MinReading,
    double MaxReading,
    double MinAcross,
    double MaxAcross)
{
    public static LeaderOutlineInsets None { get; } = new(0, 0, 0, 0);

    /// <summary>
    /// Exact comparison is sound here because Resolve floors every cap at exactly zero.
    /// </summary>
    public bool IsNone => MinReading == 0 && MaxReading == 0 && MinAcross == 0 && MaxAcross == 0;

    /// <summary>
    /// Derives the caps as the distances by which the leader's drawn label corners extend beyond the
    /// source elevation outline in the leader's reading orientation. Values never drop below zero.
    /// </summary>
    public static LeaderOutlineInsets Resolve(
        IReadOnlyList<Point2D> staticTextPoints,
        IReadOnlyList<Point2D> outlinePoints,
        Vector2D readingAxisInView)
    {
        // An empty point set on either side means there is nothing to measure, so no caps.
        if (staticTextPoints.Count == 0 || outlinePoints.Count == 0)
        {
            return None;
        }

        Vector2D acrossAxis = readingAxisInView.Rotate90CCW();
        // Projections do not normalise the axis, so caps are in millimetres only for a unit
        // reading axis.
        Rect2D outline = Extents(outlinePoints, readingAxisInView, acrossAxis);
        Rect2D text = Extents(staticTextPoints, readingAxisInView, acrossAxis);
        // Example: outline reading [0, 100] and text reading [−5, 90] give MinReading 5 and
        // MaxReading 0.
        return new LeaderOutlineInsets(
            MinReading: System.Math.Max(0, outline.MinX - text.MinX),
            MaxReading: System.Math.Max(0, text.MaxX - outline.MaxX),
            MinAcross: System.Math.Max(0, outline.MinY - text.MinY),
            MaxAcross: System.Math.Max(0, text.MaxY - outline.MaxY));
    }

    /// <summary>
    /// Collapses the box on each axis by the cap distances. A cap of zero is a no-op; when the caps
    /// of an axis together are not smaller than the box on that axis, both edges of that axis stay
    /// intact so the remaining bounds stay positive.
    /// </summary>
    public Rect2D Shrink(Rect2D boxInReadingFrame)
    {
        Rect2D box = boxInReadingFrame;
        // The comparison is strict. A box 10 wide with caps 4 and 6 keeps both reading edges.
        bool hasReading = MinReading + MaxReading < box.MaxX - box.MinX;
        bool hasAcross = MinAcross + MaxAcross < box.MaxY - box.MinY;
        return new Rect2D(
            hasReading ? box.MinX + MinReading : box.MinX,
            hasAcross ? box.MinY + MinAcross : box.MinY,
            hasReading ? box.MaxX - MaxReading : box.MaxX,
            hasAcross ? box.MaxY - MaxAcross : box.MaxY);
    }

    /// <summary>
    /// View-space translation of the shrunk box's centre: half the difference of the opposing caps
    /// on each axis.
    /// </summary>
    public Vector2D CenterShiftInView(Vector2D readingAxisInView)
    {
        Vector2D acrossAxis = readingAxisInView.Rotate90CCW();
        // Caps MinReading 5 and MaxReading 0 move the centre 2.5 along the reading axis.
        return readingAxisInView * ((MinReading - MaxReading) / 2)
             + acrossAxis * ((MinAcross - MaxAcross) / 2);
    }

    /// <summary>
    /// The result puts reading in X and across in Y. Empty input leaves the minimums at +∞ and the
    /// maximums at −∞.
    /// </summary>
    internal static Rect2D Extents(
        IReadOnlyList<Point2D> points,
        Vector2D readingAxis,
        Vector2D acrossAxis)
    {
        double minReading = double.PositiveInfinity, minAcross = double.PositiveInfinity;
        double maxReading = double.NegativeInfinity, maxAcross = double.NegativeInfinity;
        foreach (Point2D point in points)
        {
            double reading = point.X * readingAxis.X + point.Y * readingAxis.Y;
            double across = point.X * acrossAxis.X + point.Y * acrossAxis.Y;
            minReading = System.Math.Min(minReading, reading);
            minAcross = System.Math.Min(minAcross, across);
            maxReading = System.Math.Max(maxReading, reading);
            maxAcross = System.Math.Max(maxAcross, across);
        }

        return new Rect2D(minReading, minAcross, maxReading, maxAcross);
    }
}
