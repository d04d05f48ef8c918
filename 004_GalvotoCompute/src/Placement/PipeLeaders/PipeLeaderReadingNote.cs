using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// The reading-name note of a pipe leader's tag, packed as a second line in the tag's box:
/// its text plus the box it is rendered in.
/// </summary>
public sealed record PipeLeaderReadingNote(
    string Text,
    PipeLeaderBox Box)
{
    /// <summary>
    /// Where the reading name's text block anchors in drawing mm.
    /// </summary>
    public Point2D? AnchorMm { get; set; }

    /// <summary>
    /// Unit direction of the reading name's text-block reading line.
    /// </summary>
    public Vector2D? TextDirectionMm { get; set; }
}
