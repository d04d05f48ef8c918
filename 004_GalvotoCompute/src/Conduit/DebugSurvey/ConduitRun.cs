/*
 * Describes one surveyed conduit run as an immutable record: its node ids, straight and fitting
 * counts, length, conduit types and diameters, bends, branch and free-end counts, vertical extent
 * and class. Every property except Signature is marked required, so an object initializer must set
 * all of them.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

public sealed record ConduitRun
{
    public required long Id { get; init; }
    public required IReadOnlyList<long> NodeIds { get; init; }
    public required int StraightCount { get; init; }
    public required int FittingCount { get; init; }
    public required double LengthMm { get; init; }
    public required IReadOnlyList<string> ConduitTypes { get; init; }
    public required IReadOnlyList<double> DiametersMm { get; init; }

    // Counts, not flags.
    public required IReadOnlyDictionary<string, int> FittingsByLabel { get; init; }
    public required IReadOnlyList<BendFact> Bends { get; init; }

    public required int BranchCount { get; init; }
    public required int FreeEndCount { get; init; }
    public required IReadOnlyDictionary<string, int> Terminations { get; init; }

    /// <summary>
    /// Heights in millimetres bounding the run; the record itself does not enforce MinZMm &lt;=
    /// MaxZMm.
    /// </summary>
    public required double MinZMm { get; init; }
    public required double MaxZMm { get; init; }
    public required int VerticalSegmentCount { get; init; }
    public required bool HasDirectionChange { get; init; }

    public required RunClass Class { get; init; }

    public required bool IsLinear { get; init; }
    public string Signature { get; init; }
}
