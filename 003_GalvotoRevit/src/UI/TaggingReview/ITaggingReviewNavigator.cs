using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>Asks Revit to show a finding or to resolve review markers (implemented over an ExternalEvent).</summary>
public interface ITaggingReviewNavigator : IDisposable
{
    bool RequestNavigateTo(TaggingReviewNavigationTarget target, Action<string> reportStatus);

    bool RequestResolve(IReadOnlyList<long> markerElementIds, Action<ReviewResolvedStateResult> reportStatus);
}
