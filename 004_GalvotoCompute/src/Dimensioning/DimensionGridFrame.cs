using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>An inclusive station range along a grid's own unit direction.</summary>
/// <param name="MinMm">The least station, measured from the frame's origin.</param>
/// <param name="MaxMm">The greatest station.</param>
public readonly record struct DimensionStationRange(double MinMm, double MaxMm);

/// <summary>
/// A plan frame: an origin and a unit direction with a left-hand normal. A point's station is
/// its projection on the direction and its signed offset its projection on the normal;
/// Project and ToPlan invert each other.
/// </summary>
/// <param name="OriginMm">The plan point stations are measured from.</param>
/// <param name="UnitAlong">The grid's own direction, unit length.</param>
public readonly record struct DimensionGridFrame(Point2D OriginMm, Vector2D UnitAlong)
{
    /// <summary>The admissible station range; absent means unbounded.</summary>
    public DimensionStationRange? Stations { get; init; }

    /// <summary>
    /// Narrows <c>[lo, hi]</c> by the bounds of <see cref="Stations"/>; leaves it unchanged and
    /// returns true when <see cref="Stations"/> is absent.
    /// </summary>
    internal bool ClipStations(double start, double end, ref double lo, ref double hi)
    {
        // With no station range, the interval is left untouched and always accepted.
        if (Stations is not { } stations)
        {
            return true;
        }

        // The maximum is handled as a minimum on negated stations: station ≤ MaxMm is the same as
        // −station ≥ −MaxMm. The second clip runs only if the first one returns true.
        return DimensionCorridorBuilder.ClipMinimum(start, end, stations.MinMm, ref lo, ref hi)
            && DimensionCorridorBuilder.ClipMinimum(-start, -end, -stations.MaxMm, ref lo, ref hi);
    }

    /// <summary>A plan point in frame coordinates.</summary>
    public DimensionGridPoint Project(Point2D p)
    {
        Vector2D relative = p - OriginMm;
        // This cross product is positive for points left of UnitAlong. Example: along (1,0) and
        // relative (0,5) give an offset of +5.
        double normal = UnitAlong.X * relative.Y - UnitAlong.Y * relative.X;
        return new DimensionGridPoint(relative.DotProduct(UnitAlong), normal);
    }

    /// <summary>A frame point back in plan coordinates.</summary>
    public Point2D ToPlan(DimensionGridPoint p) => new(
        OriginMm.X + p.StationMm * UnitAlong.X - p.SignedOffsetMm * UnitAlong.Y,
        OriginMm.Y + p.StationMm * UnitAlong.Y + p.SignedOffsetMm * UnitAlong.X);
}
