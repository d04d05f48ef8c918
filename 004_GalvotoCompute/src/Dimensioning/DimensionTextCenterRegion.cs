/*
 * Models a region of allowed text-center positions as a closed polygon in station and
 * signed-offset millimetres. Inside expresses the region as linear constraints, and StationsAt
 * slices it at one offset into a station interval. Both treat the last point as joined back to the
 * first.
 */
namespace Galvoto.Compute.Dimensioning;

public sealed record DimensionTextCenterRegion(IReadOnlyList<DimensionGridPoint> Boundary)
{
    private const double Epsilon = 1e-6;

    internal IReadOnlyList<DimensionLinear> Inside()
    {
        // The winding sign makes each edge normal point into the region, whichever direction the
        // boundary runs.
        var orientation = Math.Sign(DimensionFreeSpace.TwiceArea(Boundary));
        // Four box constraints from the station and offset extremes, each loosened by Epsilon,
        // come before the edge constraints.
        var constraints = new List<DimensionLinear>(Boundary.Count + 4)
        {
            new(Epsilon - Boundary.Min(p => p.StationMm), 1, 0),
            new(Epsilon + Boundary.Max(p => p.StationMm), -1, 0),
            new(Epsilon - Boundary.Min(p => p.SignedOffsetMm), 0, 1),
            new(Epsilon + Boundary.Max(p => p.SignedOffsetMm), 0, -1)
        };
        for (var i = 0; i < Boundary.Count; i++)
        {
            var a = Boundary[i];
            var b = Boundary[(i + 1) % Boundary.Count];
            var dx = b.StationMm - a.StationMm;
            var dy = b.SignedOffsetMm - a.SignedOffsetMm;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // Zero-length edges from repeated points have no direction, so they are skipped.
            if (length <= Epsilon)
            {
                continue;
            }

            var normalX = -orientation * dy / length;
            var normalY = orientation * dx / length;
            constraints.Add(new DimensionLinear(
                Epsilon - normalX * a.StationMm - normalY * a.SignedOffsetMm,
                normalX,
                normalY));
        }

        return constraints;
    }

    public DimensionStationRange? StationsAt(double offsetMm)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        for (var i = 0; i < Boundary.Count; i++)
        {
            var a = Boundary[i];
            var b = Boundary[(i + 1) % Boundary.Count];
            var av = a.SignedOffsetMm - offsetMm;
            var bv = b.SignedOffsetMm - offsetMm;
            // If both ends lie strictly on one side, the edge cannot cross the offset; a zero
            // product means an endpoint lies on it.
            if (av * bv > 0)
            {
                continue;
            }

            if (Math.Abs(av - bv) <= Epsilon)
            {
                min = Math.Min(min, Math.Min(a.StationMm, b.StationMm));
                max = Math.Max(max, Math.Max(a.StationMm, b.StationMm));
                continue;
            }

            // For an edge from (0,0) to (10,4) at offset 1, av is -1 and bv is 3, so station is
            // 2.5.
            var station = a.StationMm + av / (av - bv) * (b.StationMm - a.StationMm);
            min = Math.Min(min, station);
            max = Math.Max(max, station);
        }

        // Without any crossings max stays at negative infinity, so the result is null.
        return max - min > Epsilon ? new DimensionStationRange(min, max) : null;
    }
}

/// <summary>
/// Groups the ranges, text-center regions and obstacles of one free-space computation.
/// </summary>
public sealed record DimensionFreeSpaceResult(
    IReadOnlyList<DimensionStationRange> ClearLineStations,
    IReadOnlyList<DimensionStationRange> BlockedLineStations,
    IReadOnlyList<DimensionTextCenterRegion> TextCenterRegions,
    IReadOnlyList<DimensionAvoidanceObstacle> LineBlockers,
    IReadOnlyList<DimensionAvoidanceObstacle> TextBlockers);
