namespace Galvoto.Compute.Review;

public enum TaggingReviewFeedbackRating
{
    Positive,
    Negative,
}
