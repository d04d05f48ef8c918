/*
 * Immutable record carrying the dialog's confirmed sheet assignments, parse warnings and source
 * file path.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.UI.CreateSheets;

public sealed record CreateSheetsRequest(
    string DefaultTitleBlockDisplayName,
    string FilePath,
    IReadOnlyList<SheetAssignment> Assignments,
    IReadOnlyList<CreateSheetsParseWarning> Warnings,
    bool ExceededRowCap);
