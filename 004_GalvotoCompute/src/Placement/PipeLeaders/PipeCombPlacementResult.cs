using Galvoto.Compute.Placement;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// Result of running the pipe comb placer on a single set of candidates. Carries both the placed
/// tags and the failed candidates.
/// </summary>
public sealed record PipeCombPlacementResult
{
    /// <summary>
    /// Drawings and CollapsedCandidateIds are left at their empty defaults here; a with-copy shares
    /// the same set instance with the original.
    /// </summary>
    public PipeCombPlacementResult(IReadOnlyList<PlacedTag> PlacedTags, IReadOnlyList<PlacementCandidate> FailedCandidates)
    {
        this.PlacedTags = PlacedTags;
        this.FailedCandidates = FailedCandidates;
    }

    public IReadOnlyList<PlacedTag> PlacedTags { get; init; }

    public IReadOnlyList<PlacementCandidate> FailedCandidates { get; init; }

    /// <summary>The placed candidates' leader geometry and notes, for callers that draw the comb.</summary>
    public IReadOnlyList<PipeCombDrawing> Drawings { get; set; } = Array.Empty<PipeCombDrawing>();

    /// <summary>Candidate ids whose silhouettes were run through the collapse check.</summary>
    public HashSet<string> CollapsedCandidateIds { get; set; } = new();

    /// <summary>Deconstructs the result.</summary>
    public void Deconstruct(out IReadOnlyList<PlacedTag> PlacedTags, out IReadOnlyList<PlacementCandidate> FailedCandidates)
    {
        // Only the two constructor lists come back; drawings and checked ids must be read from
        // their properties.
        PlacedTags = this.PlacedTags;
        FailedCandidates = this.FailedCandidates;
    }
}
