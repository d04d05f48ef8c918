namespace Galvoto.Compute.Review;

/// <summary>
/// Host-neutral content for the review presentation layer.
/// </summary>
public sealed record ReviewPanelContent(
    string WindowTitle,
    string Heading,
    string Summary,
    ReviewPanelTable Breakdown,
    IReadOnlyList<ReviewPanelItem> Items,
    ReviewPanelEmptyState? Empty)
{
    /// <summary>
    /// Structured findings, visually partitioned by reason category. Empty here means the
    /// caller produced only the legacy flat <see cref="Items"/> list.
    /// </summary>
    public IReadOnlyList<ReviewPanelGroup> Groups { get; init; } = Array.Empty<ReviewPanelGroup>();
}

/// <summary>
/// One category of structured review findings with its heading, description and initial
/// expansion state.
/// </summary>
public sealed record ReviewPanelGroup(
    string Heading,
    string Description,
    bool InitiallyExpanded,
    IReadOnlyList<ReviewPanelFinding> Findings);
