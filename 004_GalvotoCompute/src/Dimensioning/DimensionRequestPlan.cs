/*
 * Pairs the built dimension requests with the subjects that were skipped.
 */
namespace Galvoto.Compute.Dimensioning;

public sealed record DimensionRequestPlan(
    IReadOnlyList<DimensionRequest> Requests,
    IReadOnlyList<DimensionRequestSkip> Skips);
