using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement;

/// <summary>
/// The result of <see cref="PlacementEngine.RunPlacement"/>: placed tags, failed candidates, candidates the
/// engine never tried, the secondary groups (null when none ran), and the pipe comb drawings.
/// </summary>
public sealed record PlacementOutput(
    IReadOnlyList<PlacedTag> PlacedTags,
    IReadOnlyList<PlacementCandidate> FailedCandidates,
    IReadOnlyList<PlacementSkippedCandidate> SkippedCandidates,
    IReadOnlyList<SecondaryGroupPlacementResult>? SecondaryResults)
{
    public IReadOnlyList<PipeCombDrawing> PipeCombDrawings { get; init; } = Array.Empty<PipeCombDrawing>();

    /// <summary>Pipe candidates folded into another candidate's comb, so they get no tag of their own.</summary>
    public ISet<string> CollapsedPipeCandidateIds { get; init; } = new HashSet<string>(StringComparer.Ordinal);
}

/// <summary>A candidate the engine did not try to place, with the reason.</summary>
public sealed record PlacementSkippedCandidate(PhysicalTagCandidate Candidate, string Reason);
