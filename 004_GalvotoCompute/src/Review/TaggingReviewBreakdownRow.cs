using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Review;

/// <summary>
/// One tagging review breakdown row: the property the row reports on, how many active elements
/// that property covers, and, when tagging has run, how many of those elements received a tag,
/// how many tags persisted successfully, and how many need review.
/// </summary>
public sealed record TaggingReviewBreakdownRow(
    ElementGroup ElementGroup,
    int TotalElements,
    int ElementsTagged,
    int TagsPlacedSuccessfully,
    int TagsNeedingReview);
