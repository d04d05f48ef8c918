using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// Drawing primitives for one pipe comb: an oval hugging the pipe edges plus a leader path, in
/// drawing mm coordinates. The note fields are filled in once the note has been placed.
/// </summary>
public sealed record PipeCombDrawing
{
    /// <summary>
    /// Stores the arguments as given, without checks; the note fields stay null or zero until
    /// whoever places the note sets them.
    /// </summary>
    public PipeCombDrawing(string CombId, Point2D OvalCentreMm, Vector2D OvalAcrossDirection,
        double OvalAcrossRadiusMm, double OvalAlongRadiusMm, IReadOnlyList<Point2D> LeaderPoints)
    {
        this.CombId = CombId;
        this.OvalCentreMm = OvalCentreMm;
        this.OvalAcrossDirection = OvalAcrossDirection;
        this.OvalAcrossRadiusMm = OvalAcrossRadiusMm;
        this.OvalAlongRadiusMm = OvalAlongRadiusMm;
        // The list is kept by reference, so later changes by its owner can show through, and
        // record equality compares the list instance rather than its points.
        this.LeaderPoints = LeaderPoints;
    }

    /// <summary>
    /// Record equality and hashing include the settable note fields, so a drawing's hash code
    /// changes once its note is placed.
    /// </summary>
    public string CombId { get; init; }

    /// <summary>World-space centre of the oval, in drawing mm.</summary>
    public Point2D OvalCentreMm { get; init; }

    /// <summary>Unit vector from the oval centre towards its widest point (the pipe-centreline normal).</summary>
    public Vector2D OvalAcrossDirection { get; init; }

    /// <summary>Half-width of the oval across the pipe, in drawing mm.</summary>
    public double OvalAcrossRadiusMm { get; init; }

    /// <summary>Half-height of the oval along the pipe, in drawing mm.</summary>
    public double OvalAlongRadiusMm { get; init; }

    /// <summary>The open leader path in drawing mm: oval end, any bends, then the underline end.</summary>
    public IReadOnlyList<Point2D> LeaderPoints { get; init; }

    /// <summary>The leader's text ("1", "1/2", "2/4"). Null until placed.</summary>
    public string NoteText { get; set; }

    /// <summary>Centre of the text box in drawing mm. Null until placed.</summary>
    public Point2D? NoteCentreMm { get; set; }

    /// <summary>Width of the text box in drawing mm. Zero until placed.</summary>
    public double NoteWidthMm { get; set; }

    /// <summary>Height of the text box in drawing mm. Zero until placed.</summary>
    public double NoteHeightMm { get; set; }

    /// <summary>Unit vector from the text box anchor to its centre. Null until placed.</summary>
    public Vector2D? NoteDirectionMm { get; set; }

    /// <summary>Where the leader meets the note's edge, in drawing mm. Null until placed.</summary>
    public Point2D? NoteAnchorMm { get; set; }

    /// <summary>Deconstructs the drawing's oval and leader geometry.</summary>
    public void Deconstruct(out string CombId, out Point2D OvalCentreMm, out Vector2D OvalAcrossDirection,
        out double OvalAcrossRadiusMm, out double OvalAlongRadiusMm, out IReadOnlyList<Point2D> LeaderPoints)
    {
        // Mirrors the constructor order and leaves out every note field, so deconstructing never
        // yields a placed note.
        CombId = this.CombId;
        OvalCentreMm = this.OvalCentreMm;
        OvalAcrossDirection = this.OvalAcrossDirection;
        OvalAcrossRadiusMm = this.OvalAcrossRadiusMm;
        OvalAlongRadiusMm = this.OvalAlongRadiusMm;
        LeaderPoints = this.LeaderPoints;
    }
}
