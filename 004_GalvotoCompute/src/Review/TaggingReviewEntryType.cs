namespace Galvoto.Compute.Review;

public enum TaggingReviewEntryType
{
    TagPlacement,
    ParameterPlacement,
    MeasurementPlacement,
    PlacedButNeedsReview,
}
