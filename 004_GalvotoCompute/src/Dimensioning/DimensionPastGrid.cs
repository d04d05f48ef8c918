using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// RowMm example: no end reach, text height 2.5, text length 20 and clearance 3 give 6.25 + 10 + 3
/// + 1 = 20.25. ExtensionMm at that row gives 34.25, rounded up to 40.
/// </summary>
public static class DimensionPastGrid
{
    /// <summary>First clearance grid row, in plan millimetres from the duct reference line.</summary>
    public static double RowMm(DimensionSearchProfile profile)
        => (profile.EndReachMm ?? 2.5 * profile.TextHeightMm) +
           profile.TextLengthMm / 2 + profile.ClearanceMm + 1;

    /// <summary>Shortest stacked extension whose tick reaches mathematically clear text.</summary>
    public static double ExtensionMm(double rowDistanceMm, DimensionSearchProfile profile)
        => Math.Ceiling((rowDistanceMm + profile.TextLengthMm / 2 + profile.ClearanceMm + 1) / 10) * 10;

    /// <summary>
    /// Places both ticks on the supplied grid's existing local signed-offset axis.
    /// </summary>
    public static DimensionCorridorSpan Extend(
        DimensionCorridorSpan span,
        DimensionGridFrame grid,
        double endOffsetMm)
    {
        // Each tick keeps the station of its reference point, and only its offset changes.
        Point2D End(Point2D reference)
            => grid.ToPlan(new(grid.Project(reference).StationMm, endOffsetMm));
        return span with
        {
            GridStartMm = End(span.ReferenceStartMm),
            GridEndMm = End(span.ReferenceEndMm)
        };
    }

    public static DimensionGridFrame FrameAt(DimensionGridFrame grid, double endOffsetMm)
        => new(grid.ToPlan(new(0, endOffsetMm)), grid.UnitAlong);
}
