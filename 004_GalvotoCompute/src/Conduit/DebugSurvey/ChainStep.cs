
/*
 * Immutable records that hold a run as an ordered list of steps plus a signature string; they
 * compute nothing, so whatever builds them sets every value.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

public sealed record ChainStep
{
    /// <summary>
    /// The compiler rejects any creation that leaves a required member unset, while the nullable
    /// members below may be left out and then stay null, so readers must check for null rather than
    /// assume zero.
    /// </summary>
    public required int Index { get; init; }
    public required long NodeId { get; init; }
    public required ChainStepKind Kind { get; init; }
    public required string Label { get; init; }
    public required MillimetrePoint EntryMm { get; init; }
    public required MillimetrePoint ExitMm { get; init; }
    public double? LengthMm { get; init; }
    public char? Orientation { get; init; }
    public MillimetreVector? Direction { get; init; }
    public double? CornerSpanMm { get; init; }
    public double? AngleDegrees { get; init; }
    public TurnPlane? Plane { get; init; }
    public double? TangentInMm { get; init; }
    public double? TangentOutMm { get; init; }
    public MillimetrePoint? CornerMm { get; init; }
    public double? AxisMissMm { get; init; }
    public double? ImpliedRadiusMm { get; init; }
    public double? ChordMm { get; init; }
}

public sealed record ChainStudy
{
    public required long RunId { get; init; }
    public required IReadOnlyList<ChainStep> Steps { get; init; }
    public required string Signature { get; init; }
}
