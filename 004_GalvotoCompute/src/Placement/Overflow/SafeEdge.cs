using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Overflow;

/// <summary>
/// One edge of the safe region the overflow forms search inside.
/// Direction normally follows Start-&gt;End; DirectionOverride replaces it
/// when given.
/// </summary>
public sealed record SafeEdge(
    Point2D Start,
    Point2D End,
    Vector2D? DirectionOverride = null)
{
    public double Length => (End - Start).Length;

    /// <summary>
    /// A zero-length edge has a zero direction unless overridden. An override is used exactly as
    /// given.
    /// </summary>
    public Vector2D Direction => DirectionOverride ?? (Length > 0 ? (End - Start).Normalize() : new Vector2D(0, 0));

    public Point2D ClosestPointTo(Point2D p)
    {
        Vector2D segmentVector = End - Start;
        Vector2D pointVector = p - Start;
        double segLengthSq = segmentVector.X * segmentVector.X + segmentVector.Y * segmentVector.Y;
        // A degenerate edge has no projection, so every point maps to Start.
        if (segLengthSq == 0) return Start;
        // t is clamped to [0,1], so the result always lies on the segment. Example: for
        // (0,0)-(10,0), the point (15,3) maps to (10,0).
        double t = System.Math.Max(0, System.Math.Min(1, (pointVector.X * segmentVector.X + pointVector.Y * segmentVector.Y) / segLengthSq));
        return Start + segmentVector * t;
    }
}
