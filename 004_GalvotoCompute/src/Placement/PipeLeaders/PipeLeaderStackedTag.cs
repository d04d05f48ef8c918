namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// A single row of a stacked size tag: its measured outer dimensions in millimetres, plus per-row
/// text and flags.
/// </summary>
/// <param name="TagWidthMm">Measured row width in millimetres.</param>
/// <param name="TagHeightMm">Measured row height in millimetres.</param>
public sealed record PipeLeaderStackedTag(double TagWidthMm, double TagHeightMm)
{
    /// <summary>Optional row text (e.g. "3M").</summary>
    public string? Text { get; set; }

    /// <summary>
    /// Optional key binding this row to its note; null when the row carries none.
    /// </summary>
    public string? BindingKey { get; init; }

    /// <summary>
    /// True indicates this row is shown on the elevation side only.
    /// </summary>
    public bool IsElevationOnly { get; set; }
}
