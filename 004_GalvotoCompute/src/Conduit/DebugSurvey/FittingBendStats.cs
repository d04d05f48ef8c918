/*
 * Bend summary for one fitting label: a bend count plus string-keyed tallies of angles and implied
 * radii.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

public sealed record FittingBendStats
{
    public required string Label { get; init; }
    public required int BendCount { get; init; }
    public required IReadOnlyDictionary<string, int> Angles { get; init; }
    public required IReadOnlyDictionary<string, int> ImpliedRadiiMm { get; init; }
}
