/*
 * Contract for storing a run's review feedback under its telemetry event id; the implementation
 * treats null feedback as a clear.
 */
using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview;

public interface ITaggingReviewFeedbackService
{
    Task SaveAsync(
        Guid telemetryEventId,
        TaggingReviewFeedback? feedback,
        CancellationToken cancellationToken = default);
}
