/*
 * Immutable records: one holds a tagging review finding for a candidate and its host element, the
 * other holds rating feedback with reasons and a free-text note.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Review;

public sealed record TaggingReviewEntry(
    string ReviewEntryId,
    TaggingReviewEntryType EntryType,
    TaggingReviewStatus Status,
    string CandidateId,
    PhysicalBindingId PhysicalBindingId,
    ElementGroup ElementGroup,
    ElementKey HostElementId,
    IReadOnlySet<ContentType> CoveredContentTypes,
    IReadOnlySet<ContentType> TriggeredContentTypes,
    ContentType PlacementContentType,
    string? TagFamilyName,
    string? TagTypeName,
    long? TagElementId,
    string Reason,
    TaggingReviewNavigationTarget NavigationTarget)
{
    /// <summary>
    /// Detail is the only member with a setter, so it can change after construction.
    /// </summary>
    public string? Detail { get; set; }
    /// <summary>
    /// Init-only, like ReviewMarkerElementId; if left unset, this keeps the enum's default value
    /// and the marker id stays null.
    /// </summary>
    public TaggingReviewFindingKind FindingKind { get; init; }
    public long? ReviewMarkerElementId { get; init; }
}

public sealed record TaggingReviewFeedback(
    TaggingReviewFeedbackRating Rating,
    IReadOnlyList<TaggingReviewFeedbackReason> Reasons,
    string OtherNote);
