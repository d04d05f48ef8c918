/*
 * Carries the run-wide element and tag counts. When ElementsTagged is zero, the panel shows its
 * "No tags placed" message.
 */
namespace Galvoto.Compute.Review;

public sealed record TaggingReviewSummary(
    int TotalElements,
    int ElementsTagged,
    int TagsPlacedSuccessfully,
    int TagsNeedingReview);
