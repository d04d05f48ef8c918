namespace Galvoto.Compute.Review;

/// <summary>
/// One row for the panel's Items to review section: its id, title, reason, details and name,
/// where to navigate to, an optional marker element, and whether it has been resolved.
/// </summary>
public sealed record ReviewPanelItem(
    string Id,
    string Title,
    string Reason,
    string Details,
    string Name,
    TaggingReviewNavigationTarget Target,
    long? MarkerElementId,
    bool IsResolved);
