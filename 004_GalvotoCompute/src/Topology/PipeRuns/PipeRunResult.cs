/*
 * Holds the result of building pipe runs: the runs, pairings and unused element keys are required,
 * while diagnostics, out-of-scope neighbours and soft joins are optional.
 */
using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Topology.PipeRuns;

public sealed record PipeRunResult
{
    public required IReadOnlyList<PipeRun> Runs { get; init; }

    public required IReadOnlyList<PipeRunNodePairing> Pairings { get; init; }

    public required IReadOnlyList<Elements.ElementKey> UnusedElementIds { get; init; }

    /// <summary>
    /// Optional lists default to empty arrays, so consumers can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<PipeRunDiagnostic> Diagnostics { get; init; } =
        Array.Empty<PipeRunDiagnostic>();

    public IReadOnlyList<Elements.ElementKey> OutOfScopeNeighbourIds { get; init; } =
        Array.Empty<Elements.ElementKey>();

    public IReadOnlyList<PipeRunSoftJoin> SoftJoins { get; init; } =
        Array.Empty<PipeRunSoftJoin>();
}
