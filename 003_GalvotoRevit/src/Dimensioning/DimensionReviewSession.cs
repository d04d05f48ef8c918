/*
 * Immutable snapshot of one review run for one document view, including any open review window.
 */
using Galvoto.Compute.Review;
using Galvoto.Revit.UI.TaggingReview;

namespace Galvoto.Revit.Dimensioning;

internal sealed record DimensionReviewSession(
    Guid RunId,
    TaggingReviewSource Source,
    ReviewPanelContent Content,
    IReadOnlyDictionary<long, string> ElementUniqueIds,
    TaggingReviewWindow? OpenWindow);
