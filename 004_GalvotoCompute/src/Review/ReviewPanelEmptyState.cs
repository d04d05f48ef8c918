namespace Galvoto.Compute.Review;

/// <summary>
/// The panel's empty state: a heading, a description, and whether a success icon is shown.
/// </summary>
public sealed record ReviewPanelEmptyState(
    string Heading,
    string Description,
    bool ShowSuccessIcon);
