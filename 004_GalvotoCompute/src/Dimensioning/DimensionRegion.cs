namespace Galvoto.Compute.Dimensioning;

/// <summary>A linear function of station and line offset, used as a half-plane bound.</summary>
internal readonly record struct DimensionLinear(double Constant, double PerX, double PerY)
{
    public double At(double x, double y) => Constant + PerX * x + PerY * y;

    public DimensionLinear Negated() => new(-Constant, -PerX, -PerY);

    /// <summary>The linear function with the given values at (x0, 0), (x1, 0) and (x0, 1).</summary>
    public static DimensionLinear Through(double x0, double x1, double atX0, double atX1, double atX0Y1)
    {
        // Requires x1 != x0. For example, x0 0, x1 10 and values 2, 7 and 5 give slope 0.5,
        // constant 2 and PerY 3.
        var slopeX = (atX1 - atX0) / (x1 - x0);
        return new DimensionLinear(atX0 - slopeX * x0, slopeX, atX0Y1 - atX0);
    }
}

/// <summary>A polygon in station and signed line offset, clipped by linear half-planes.</summary>
internal sealed class DimensionRegion
{
    private const double Epsilon = 1e-6;
    private const double MinimumAreaSquareMm = 1e-9;

    private readonly List<DimensionGridPoint> _corners;

    private DimensionRegion(List<DimensionGridPoint> corners)
    {
        _corners = corners;
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;
        foreach (var corner in corners)
        {
            minX = Math.Min(minX, corner.StationMm);
            maxX = Math.Max(maxX, corner.StationMm);
            minY = Math.Min(minY, corner.SignedOffsetMm);
            maxY = Math.Max(maxY, corner.SignedOffsetMm);
        }
        MinX = minX;
        MaxX = maxX;
        MinY = minY;
        MaxY = maxY;
    }

    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    public double MaxY { get; }

    /// <summary>An axis-aligned rectangle.</summary>
    public static DimensionRegion Box(double minX, double maxX, double minY, double maxY) =>
        new([
            new DimensionGridPoint(minX, minY),
            new DimensionGridPoint(maxX, minY),
            new DimensionGridPoint(maxX, maxY),
            new DimensionGridPoint(minX, maxY),
        ]);

    /// <returns>The kept region, or null when cut away entirely.</returns>
    public DimensionRegion? Within(IReadOnlyList<DimensionLinear> halfPlanes)
    {
        var corners = _corners;
        for (var i = 0; i < halfPlanes.Count; i++)
        {
            corners = DimensionFreeSpace.Clip(corners, halfPlanes[i]);
            // Fewer than three corners enclose no area, so clipping stops early.
            if (corners.Count < 3)
            {
                return null;
            }
        }
        // With an empty half-plane list the corners are this region's own, so the region itself
        // comes back unless it is a sliver.
        return Kept(corners);
    }

    /// <returns>The kept region, or null when cut away entirely.</returns>
    public DimensionRegion? Within(DimensionLinear halfPlane)
    {
        var corners = DimensionFreeSpace.Clip(_corners, halfPlane);
        return corners.Count < 3 ? null : Kept(corners);
    }

    /// <summary>Drops sliver clips, and returns this region unchanged when the corners are its own.</summary>
    /// <returns>The kept region, or null for a sliver clip.</returns>
    private DimensionRegion? Kept(List<DimensionGridPoint> corners) =>
        Math.Abs(DimensionFreeSpace.TwiceArea(corners)) <= MinimumAreaSquareMm
            ? null
            : ReferenceEquals(corners, _corners) ? this : new DimensionRegion(corners);

    /// <summary>Subtracts each zone in turn, so no resulting piece overlaps any of them.</summary>
    public static List<DimensionRegion> Subtract(DimensionRegion region, IReadOnlyList<IReadOnlyList<DimensionLinear>> zones)
    {
        var pieces = new List<DimensionRegion> { region };
        List<DimensionRegion> scratch = [];
        for (var i = 0; i < zones.Count && pieces.Count > 0; i++)
        {
            scratch.Clear();
            foreach (var piece in pieces)
            {
                piece.AddWithout(zones[i], scratch);
            }
            (pieces, scratch) = (scratch, pieces);
        }
        return pieces;
    }

    /// <summary>The pieces left of the zone, disjoint and inside this region; the region itself unchanged when the zone does not reach into it.</summary>
    public IEnumerable<DimensionRegion> Without(IReadOnlyList<DimensionLinear> zone)
    {
        List<DimensionRegion> parts = [];
        AddWithout(zone, parts);
        return parts;
    }

    private void AddWithout(IReadOnlyList<DimensionLinear> zone, List<DimensionRegion> parts)
    {
        // The zone is the intersection of its half-planes, and when it misses this region the
        // whole region survives.
        if (Within(zone) is null)
        {
            parts.Add(this);
            return;
        }
        var remainder = this;
        for (var i = 0; i < zone.Count; i++)
        {
            var halfPlane = zone[i];
            // The part beyond this half-plane lies outside the zone. It cannot overlap earlier
            // parts because each comes from the shrinking remainder.
            if (remainder.Within(halfPlane.Negated()) is { } part)
            {
                parts.Add(part);
            }
            // An empty zone side leaves nothing to peel off. The remainder left after the last
            // half-plane lies inside the zone and is dropped.
            if (remainder.Within(halfPlane) is not { } kept)
            {
                return;
            }
            remainder = kept;
        }
    }

    /// <summary>The station range at this line offset.</summary>
    public DimensionStationRange? XAt(double y) =>
        Slice(y, alongX: false) is var (min, max) ? new DimensionStationRange(min, max) : null;

    /// <summary>The line offset range at this station.</summary>
    public (double MinY, double MaxY)? YAt(double x) => Slice(x, alongX: true);

    /// <param name="alongX">The position is a station and the result a range of line offsets; otherwise the reverse.</param>
    /// <returns>The kept segment, or null when it misses the region.</returns>
    private (double Min, double Max)? Slice(double at, bool alongX)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        for (var i = 0; i < _corners.Count; i++)
        {
            var a = _corners[i];
            var b = _corners[(i + 1) % _corners.Count];
            var (ax, ay, bx, by) = alongX
                ? (a.StationMm, a.SignedOffsetMm, b.StationMm, b.SignedOffsetMm)
                : (a.SignedOffsetMm, a.StationMm, b.SignedOffsetMm, b.StationMm);
            // Edges that do not span the position, within Epsilon, are skipped.
            if (at < Math.Min(ax, bx) - Epsilon || at > Math.Max(ax, bx) + Epsilon)
            {
                continue;
            }
            var dx = bx - ax;
            // An edge lying along the slice line adds both endpoints. Otherwise the parameter is
            // clamped to 0..1 so the Epsilon slack cannot extrapolate.
            var t0 = Math.Abs(dx) <= Epsilon ? 0 : Math.Max(0, Math.Min(1, (at - ax) / dx));
            var t1 = Math.Abs(dx) <= Epsilon ? 1 : t0;
            var y0 = ay + t0 * (by - ay);
            var y1 = ay + t1 * (by - ay);
            min = Math.Min(min, Math.Min(y0, y1));
            max = Math.Max(max, Math.Max(y0, y1));
        }
        // No edge reached the position, so the slice misses the region.
        return min <= max ? (min, max) : null;
    }
}
