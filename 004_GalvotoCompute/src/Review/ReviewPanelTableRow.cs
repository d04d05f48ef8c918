namespace Galvoto.Compute.Review;

/// <summary>
/// One panel table row: a label plus one value per column.
/// </summary>
public sealed record ReviewPanelTableRow(string Label, IReadOnlyList<string> Values);
