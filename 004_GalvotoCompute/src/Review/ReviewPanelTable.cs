namespace Galvoto.Compute.Review;

/// <summary>
/// A table-shaped section: the column headers and then one row per displayed element.
/// </summary>
public sealed record ReviewPanelTable(
    IReadOnlyList<string> Columns,
    IReadOnlyList<ReviewPanelTableRow> Rows);
