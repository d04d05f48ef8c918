using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <param name="Status">How complete the corridor came out.</param>
/// <param name="Spans">The clear strips, in member terms with the keep-out carved out.</param>
public sealed record DimensionMemberCorridor(
    long ElementId,
    DimensionCorridorStatus Status,
    IReadOnlyList<DimensionCorridorSpan> Spans);

/// <summary>
/// Works out, per member, the strips along it where a grid-reference dimension can stand.
/// </summary>
public static class DimensionCorridorBuilder
{
    /// <summary>
    /// Paper millimetres, scaled by viewScale into model millimetres: at scale 100 the usable band
    /// must be 50 mm and each end inset at least 5 mm.
    /// </summary>
    public const double MinimumUsablePaperMm = 0.5;
    public const double MinimumEndInsetPaperMm = 0.05;
    public const double EndInsetFraction = 0.02;
    private const double Epsilon = 1e-9;
    internal const double MinimumGridSeparationMm = 0.001;

    /// <summary>The inset kept clear at each end: a share of the length, but never less than the paper minimum at the view scale.</summary>
    internal static double EndInsetMm(double lengthMm, double viewScale) =>
        Math.Max(MinimumEndInsetPaperMm * viewScale, EndInsetFraction * lengthMm);

    /// <summary>True when less than the minimum usable band is left once both end insets are taken off.</summary>
    internal static bool TooShort(double lengthMm, double viewScale) =>
        lengthMm - 2 * EndInsetMm(lengthMm, viewScale) + Epsilon
        < MinimumUsablePaperMm * viewScale;

    public static DimensionMemberCorridor Build(
        IDimensionMember member,
        DimensionGridFrame grid,
        Rect2D? crop = null,
        double viewScale = 100)
    {
        var dx = member.End.StationMm - member.Start.StationMm;
        var dy = member.End.SignedOffsetMm - member.Start.SignedOffsetMm;
        var length = Math.Sqrt(dx * dx + dy * dy);
        var inset = EndInsetMm(length, viewScale);

        // At scale 100 a 59 mm member keeps 49 mm after its two 5 mm insets and is rejected;
        // Epsilon lets exactly 50 mm through.
        if (TooShort(length, viewScale))
        {
            return new DimensionMemberCorridor(member.ElementId,
                DimensionCorridorStatus.DuctTooShort, Array.Empty<DimensionCorridorSpan>());
        }

        if (Math.Abs(dx) <= Epsilon)
        {
            return new DimensionMemberCorridor(member.ElementId,
                DimensionCorridorStatus.NoPositiveGridSpan,
                Array.Empty<DimensionCorridorSpan>());
        }

        var reachedAGrid = false;
        var spans = new List<DimensionCorridorSpan>();
        for (var sign = -1; sign <= 1; sign += 2) // -1 then +1
        {
            var (gridStart, gridEnd) = DimensionGridReferenceGeometry.ReferenceLine(member, sign);

            // Fractions of the member from Start to End, reset for each side; a 20 mm inset on
            // 1000 mm gives 0.02 to 0.98.
            var lo = inset / length;
            var hi = 1 - lo;
            if (!Faces(member, grid, sign, ref lo, ref hi))
            {
                continue; // this surface is not between any two grids
            }
            reachedAGrid = true;

            // Each strip is clipped on the reference line and on its foot on the grid at the same
            // stations, so what is kept lies inside the crop on both lines.
            var a = grid.ToPlan(gridStart);
            var b = grid.ToPlan(gridEnd);
            var gridAlong = grid.ToPlan(new DimensionGridPoint(gridStart.StationMm, 0));
            var gridAlongReversed = grid.ToPlan(new DimensionGridPoint(gridEnd.StationMm, 0));

            foreach (var (strip, stripReversed) in OutsideKeepOut(member, length, lo, hi))
            {
                var l = strip;
                var u = stripReversed;
                if (crop != null && (!ClipToCrop(a, b, crop.Value, ref l, ref u) || !ClipToCrop(gridAlong, gridAlongReversed, crop.Value, ref l, ref u)))
                {
                    continue;
                }
                spans.Add(new DimensionCorridorSpan(
                    l, u, Lerp(a, b, l), Lerp(a, b, u), Lerp(gridAlong, gridAlongReversed, l), Lerp(gridAlong, gridAlongReversed, u)));
            }
        }

        // A side that faced the grid but lost every strip to keep-out or crop reports differently
        // from no side facing at all.
        var status = spans.Count > 0 ? DimensionCorridorStatus.Complete
                   : reachedAGrid    ? DimensionCorridorStatus.NoPositiveGridSpan
                   :                   DimensionCorridorStatus.GridPartial;
        return new DimensionMemberCorridor(member.ElementId, status, spans);
    }

    /// <summary>True if either reference line of the member faces <paramref name="grid"/> within its stations, widened by <paramref name="reachPastEndMm"/> at both ends.</summary>
    internal static bool Faces(IDimensionMember member, DimensionGridFrame grid, double reachPastEndMm)
    {
        if (grid.Stations is { } stations)
        {
            // Only the local copy is widened; a frame without Stations is used as it stands.
            grid = grid with { Stations = new DimensionStationRange(stations.MinMm - reachPastEndMm, stations.MaxMm + reachPastEndMm) };
        }
        for (var sign = -1; sign <= 1; sign += 2)
        {
            // The whole member is tested, without Build's end insets.
            double lo = 0, hi = 1;
            if (Faces(member, grid, sign, ref lo, ref hi))
            {
                return true;
            }
        }
        return false;
    }

    /// <param name="lo">The inset on input; narrowed to where the reference line on <paramref name="side"/> faces the grid, on output.</param>
    private static bool Faces(IDimensionMember member, DimensionGridFrame grid, int side, ref double lo, ref double hi)
    {
        var (gridStart, gridEnd) = DimensionGridReferenceGeometry.ReferenceLine(member, side);
        var a = gridStart;
        var b = gridEnd;
        // Multiplying by side makes one test serve both sides: side -1 needs an offset of at most
        // -MinimumGridSeparationMm.
        return ClipMinimum(side * a.SignedOffsetMm, side * b.SignedOffsetMm, MinimumGridSeparationMm, ref lo, ref hi)
            && grid.ClipStations(a.StationMm, b.StationMm, ref lo, ref hi);
    }

    /// <summary>What survives of <c>[lo, hi]</c> once <paramref name="member"/>'s keep-out is carved out.</summary>
    private static IEnumerable<(double low, double high)> OutsideKeepOut(IDimensionMember member, double length, double lo, double hi)
    {
        if (member.KeepOutMm is not { } keepOut)
        {
            yield return (lo, hi);
            yield break;
        }
        // Keep-out comes in millimetres along the member; these are fractions like lo and hi.
        var keepOutLo = keepOut.MinMm / length;
        var keepOutHi = keepOut.MaxMm / length;
        // A piece before and a piece after the keep-out; one no longer than Epsilon is dropped, so
        // a keep-out covering the whole band yields nothing.
        if (Math.Min(hi, keepOutLo) - lo > Epsilon)
        {
            yield return (lo, Math.Min(hi, keepOutLo));
        }
        if (hi - Math.Max(lo, keepOutHi) > Epsilon)
        {
            yield return (Math.Max(lo, keepOutHi), hi);
        }
    }

    /// <summary>Clips <c>[lo, hi]</c> to the axis-aligned crop; false when nothing is left on one axis.</summary>
    internal static bool ClipToCrop(Point2D a, Point2D b, Rect2D crop, ref double lo, ref double hi)
    {
        // Max edges are negated so every edge is an at-least test: x <= MaxX becomes -x >= -MaxX.
        return ClipMinimum(a.X, b.X, crop.MinX, ref lo, ref hi)
            && ClipMinimum(-a.X, -b.X, -crop.MaxX, ref lo, ref hi)
            && ClipMinimum(a.Y, b.Y, crop.MinY, ref lo, ref hi)
            && ClipMinimum(-a.Y, -b.Y, -crop.MaxY, ref lo, ref hi);
    }

    /// <summary>
    /// Where may the station <paramref name="lo"/>..<paramref name="hi"/> run while the point of the sampled line is at
    /// least <paramref name="min"/> on this axis? A component that does not move narrows nothing,
    /// but one that starts below the minimum empties the answer.
    /// </summary>
    internal static bool ClipMinimum(double start, double end, double min, ref double lo, ref double hi)
    {
        var delta = end - start;
        if (Math.Abs(delta) <= Epsilon)
        {
            return start >= min;
        }
        // Parameter where the component reaches min, e.g. 0.4 for 0 to 10 with min 4; a rising
        // component bounds lo, a falling one bounds hi.
        var crossing = (min - start) / delta;
        if (delta > 0)
        {
            lo = Math.Max(lo, crossing);
        }
        else
        {
            hi = Math.Min(hi, crossing);
        }
        return hi - lo > Epsilon;
    }

    private static Point2D Lerp(Point2D a, Point2D b, double t) => new(
        a.X + (b.X - a.X) * t,
        a.Y + (b.Y - a.Y) * t);
}
