namespace Galvoto.Revit.UI.CreateSheets;

/// <summary>
/// Outcome of a sheet-creation batch. On failure the whole transaction is
/// rolled back, so no sheet is left half-created (all-or-nothing).
/// </summary>
public sealed record CreateSheetsResult
{
    public int CreatedCount { get; init; }

    public CreateSheetsFailure? Failure { get; init; }

    public bool Succeeded => Failure is null;

    public static CreateSheetsResult Success(int createdCount) =>
        new() { CreatedCount = createdCount };

    /// <summary>
    /// The count is forced to zero because a failed batch rolls back every sheet it had already
    /// created.
    /// </summary>
    public static CreateSheetsResult Failed(CreateSheetsFailure failure) =>
        new() { CreatedCount = 0, Failure = failure };
}

/// <summary>
/// A per-row failure, e.g. a duplicate sheet number. Carries the offending
/// row so the user can fix it and retry.
/// </summary>
public sealed record CreateSheetsFailure
{
    /// <summary>
    /// One-based index among the non-empty data rows. Zero means the failure concerns the whole
    /// batch rather than one row.
    /// </summary>
    public required int SourceRowIndex { get; init; }
    public required string SheetNumber { get; init; }
    public required string SheetName { get; init; }
    public required string Reason { get; init; }
}
