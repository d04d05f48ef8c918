using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Review;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// A placed candidate whose tag could not be written to its position; the review lists it with <see cref="UserReason"/>.
/// </summary>
public sealed record TagPositionWriteSkippedCandidate(
    PhysicalTagCandidate Candidate,
    string? AttemptedTagFamilyName,
    string? AttemptedTagTypeName,
    string Reason)
{
    public string CandidateId => Candidate.Id;

    public TaggingReviewReason? UserReason { get; init; }
}
