using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Plan-space extent of the dimension text and the clearances used when searching for where a
/// dimension line may stand.
/// </summary>
public readonly record struct DimensionSearchProfile(
    double TextLengthMm,
    double TextHeightMm,
    double ClearanceMm,
    double LineHalfWidthMm,
    double LineEndExtensionMm,
    double TextGapMm,
    Func<double, double?>? ValueLengthMm = null,
    double? EndReachMm = null,
    double WitnessExtensionMm = 0,
    double? ModelClearanceMm = null)
{
    const double VerticalTolerance = 1e-6;

    /// <summary>This profile set up to search a line whose measured value is <paramref name="valueMm"/> long;
    /// unchanged when the model offers no positive text length for it.</summary>
    public DimensionSearchProfile AtValue(double valueMm) =>
        ValueLengthMm?.Invoke(valueMm) is > 0 and var length ? this with { TextLengthMm = length } : this;

    /// <summary>How far the text reads up from its own dimension line: the text gap plus half the text height.</summary>
    public double TextRiseMm => TextGapMm + TextHeightMm / 2;

    /// <summary>
    /// Turns this profile into one for text centred on its dimension line rather than beside it:
    /// the gap becomes minus half the text height, and the parallel-line gap no longer counts the text gap.
    /// </summary>
    public DimensionSearchProfile ValueOnLine() => this with
    {
        TextGapMm = -TextHeightMm / 2,
        ParallelLineGapMm = Math.Max(2 * LineHalfWidthMm, TextHeightMm)
    };

    /// <summary>
    /// Gap between parallel dimension lines: the value set, or by default the larger of the line's
    /// width and the text height plus gap.
    /// </summary>
    public double ParallelLineGapMm
    {
        // Worked out on each read, so a later with on line width, text height or gap moves it
        // unless a value was set; ValueOnLine sets one because a negative gap would halve it. E.g.
        // half-width 0.25, height 2.5, gap 1 gives 3.5.
        get => _parallelLineGapMm ?? Math.Max(2 * LineHalfWidthMm, TextHeightMm + TextGapMm);
        init => _parallelLineGapMm = value;
    }

    /// <summary>How far the text's rise moves it along the grid's stations.</summary>
    public double TextStationShiftMm(DimensionGridFrame grid)
    {
        // The line passed in is the grid's normal, so the text rises along plus or minus UnitAlong
        // and the dot product gives the sign.
        var up = ReadingUp(new Vector2D(-grid.UnitAlong.Y, grid.UnitAlong.X));
        return up.DotProduct(grid.UnitAlong) * TextRiseMm;
    }

    private readonly double? _parallelLineGapMm;

    /// <summary>The plan direction the text reads up along: up the sheet, or left on a vertical line.</summary>
    public static Vector2D ReadingUp(Vector2D line)
    {
        // Within VerticalTolerance the line counts as vertical and is oriented by Y alone; e.g.
        // (-1e-7, 1) reads up to the left instead of flipping to the right.
        var along = line.X > VerticalTolerance || (Math.Abs(line.X) <= VerticalTolerance && line.Y > 0) ? line : -line;
        return new Vector2D(-along.Y, along.X).Normalize();
    }
}
