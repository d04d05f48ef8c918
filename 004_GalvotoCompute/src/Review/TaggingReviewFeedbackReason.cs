namespace Galvoto.Compute.Review;

public enum TaggingReviewFeedbackReason
{
    MissingTags,
    UnwantedExtraTags,
    Overlaps,
    PoorPlacement,
    FirmStandards,
    Other,
}
