using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// Immutable snapshot of one tagging review session handed into the
/// embedded view model.
/// <see cref="Model"/> is the loaded review model and
/// <see cref="SaveState"/> receives the model with resolved state.
/// </summary>
public sealed record TaggingReviewRunState(
    TaggingReviewModel Model,
    ITaggingReviewFeedbackService FeedbackService,
    Action<TaggingReviewModel> SaveState);
