/*
 * Sends a tagging run's review feedback to the telemetry backend. SaveAsync maps the feedback to a
 * request with fixed strings for the rating and reasons. It runs the update through the auth
 * session manager, which supplies the access token, and then logs a checkpoint. Null feedback is
 * sent as a null rating, an empty reason list and no note.
 */
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Telemetry;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview;

public sealed class TaggingReviewFeedbackService : ITaggingReviewFeedbackService
{
    private readonly IAuthSessionManager _sessionManager;
    private readonly ITelemetryService _telemetryService;

    public TaggingReviewFeedbackService(
        IAuthSessionManager sessionManager,
        ITelemetryService telemetryService)
    {
        _sessionManager = sessionManager
            ?? throw new ArgumentNullException(nameof(sessionManager));
        _telemetryService = telemetryService
            ?? throw new ArgumentNullException(nameof(telemetryService));
    }

    public async Task SaveAsync(
        Guid telemetryEventId,
        TaggingReviewFeedback? feedback,
        CancellationToken cancellationToken = default)
    {
        // Negative feedback with [Overlaps, Other] and note "x" maps to rating "down", reasons
        // ["overlaps", "other"] and note "x".
        var request = new TelemetryFeedbackUpdateRequest(
            feedback == null ? null : MapRating(feedback.Rating),
            feedback?.Reasons.Select(MapReason).ToArray() ?? Array.Empty<string>(),
            feedback?.OtherNote);
        // The access token is supplied to the delegate by the session manager; any exception from
        // the update reaches the caller, which then rolls back its UI.
        await _sessionManager.RunAuthorizedAsync(
                accessToken => _telemetryService.UpdateTaggingRunFeedbackAsync(
                    accessToken,
                    telemetryEventId,
                    request,
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);

        // Logged only after the update returns without throwing; it records the rating or
        // "cleared" and the reason count, never the note text.
        Trail.Checkpoint(
            "TaggingReview.FeedbackSaved",
            $"eventId={telemetryEventId:D};rating={request.Rating ?? "cleared"};"
            + $"reasons={request.Reasons.Count}");
    }

    /// <summary>
    /// Any value other than the two known ratings throws instead of sending an unknown string.
    /// </summary>
    private static string MapRating(TaggingReviewFeedbackRating rating) => rating switch
    {
        TaggingReviewFeedbackRating.Positive => "up",
        TaggingReviewFeedbackRating.Negative => "down",
        _ => throw new ArgumentOutOfRangeException(
            nameof(rating),
            rating,
            "Unsupported review feedback rating.")
    };

    /// <summary>
    /// Each reason maps to a fixed snake_case string; an undefined enum value throws while the
    /// request is built, before anything is sent.
    /// </summary>
    private static string MapReason(TaggingReviewFeedbackReason reason) => reason switch
    {
        TaggingReviewFeedbackReason.Overlaps => "overlaps",
        TaggingReviewFeedbackReason.UnwantedExtraTags => "unwanted_extra_tags",
        TaggingReviewFeedbackReason.PoorPlacement => "poor_placement",
        TaggingReviewFeedbackReason.FirmStandards => "firm_standards",
        TaggingReviewFeedbackReason.MissingTags => "missing_tags",
        TaggingReviewFeedbackReason.Other => "other",
        _ => throw new ArgumentOutOfRangeException(
            nameof(reason),
            reason,
            "Unsupported review feedback reason.")
    };
}
