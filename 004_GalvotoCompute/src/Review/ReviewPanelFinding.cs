namespace Galvoto.Compute.Review;

/// <summary>
/// One finding entry's panel-ready copy: the item id to display plus the ids of any
/// additional items.
/// </summary>
public sealed record ReviewPanelFinding(
    string DisplayItemId,
    IReadOnlyList<string> AdditionalItemIds);
