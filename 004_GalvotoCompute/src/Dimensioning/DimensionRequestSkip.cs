/*
 * Records one skipped subject, its duct ids and the reason.
 */
namespace Galvoto.Compute.Dimensioning;

public sealed record DimensionRequestSkip(
    string SubjectId,
    IReadOnlyList<long> DuctIds,
    DimensionRequestSkipReason Reason);
