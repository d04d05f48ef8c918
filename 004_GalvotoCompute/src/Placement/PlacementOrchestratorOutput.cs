using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement;

/// <summary>What one orchestrator run placed, what failed both passes' primary search, and the secondary groups.</summary>
public sealed record PlacementOrchestratorOutput(
    IReadOnlyList<PlacedTag> PlacedTags,
    IReadOnlyList<PlacementCandidate> FailedCandidates,
    IReadOnlyList<SecondaryGroupPlacementResult> SecondaryResults);
