namespace Galvoto.Compute.Review;

public enum TaggingReviewStatus
{
    Pending,
    Reviewed,
    Skipped,
    Resolved,
}
