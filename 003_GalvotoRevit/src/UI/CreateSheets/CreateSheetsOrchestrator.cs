using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.UI.CreateSheets;

/// <summary>
/// The Create-Sheets Revit-API layer (F-02-1/2/3/5): titleblock enumeration
/// and the single all-or-nothing <c>Transaction</c> that creates every sheet
/// or creates NONE on any per-row failure (duplicate sheet number, …).
/// <see cref="CreateSheetsFileParser"/> is the
/// pure-file half; this class is the document half. No WPF references.
/// </summary>
public static class CreateSheetsOrchestrator
{
    private const string TransactionName = "Galvoto - Create Sheets";

    /// <summary>
    /// Every Title-Block Type the document can host a new sheet with: all
    /// loaded <see cref="FamilySymbol"/>s whose category is Titleblocks,
    /// flattened to one <see cref="TitleBlockOption"/> per Type, ordered by
    /// FamilyName then TypeName (both case-insensitive, ordinal). The
    /// orchestrator owns this Revit-API enumeration + ordering (F-02-5).
    /// </summary>
    public static IReadOnlyList<TitleBlockOption> GetTitleBlocks(Document doc)
    {
        Guard.ThrowIfNull(doc, nameof(doc));

        // FamilySymbol limits this to loaded title-block types, not placed instances. Ordinal
        // case-insensitive sorting puts "A10" before "A2".
        IEnumerable<FamilySymbol> symbols = new FilteredElementCollector(doc)
            .OfClass(typeof(FamilySymbol))
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .Cast<FamilySymbol>()
            .OrderBy(t => t.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase);

        return symbols
            .Select(symbol => new TitleBlockOption
            {
                Id = symbol.Id,
                FamilyName = symbol.FamilyName,
                TypeName = symbol.Name,
            })
            .ToList();
    }

    /// <summary>
    /// Create one sheet per assigned row in a single all-or-nothing
    /// transaction (F-02-2). Per row:
    /// (1) <see cref="ViewSheet.Create"/> with the assigned titleblock type;
    /// (2) <see cref="ViewSheet.SheetNumber"/> = row Sheet Number
    ///     — a Revit-rejected value (duplicate number) fails the whole
    ///     transaction, rolling it back and naming the offending row;
    /// (3) <see cref="Element.Name"/> = row Sheet Name.
    /// Any failure rolls the WHOLE transaction back — no half-created sheets
    /// and no consumed-but-unpersisted sheet numbers (F-02-3).
    /// </summary>
    public static CreateSheetsResult CreateSheets(
        Document doc,
        IReadOnlyList<SheetAssignment> assignments)
    {
        Guard.ThrowIfNull(doc, nameof(doc));
        Guard.ThrowIfNull(assignments, nameof(assignments));

        // An empty batch is a failure, not a zero-count success. SourceRowIndex 0 marks it as not
        // tied to a row.
        if (assignments.Count == 0)
        {
            return CreateSheetsResult.Failed(new CreateSheetsFailure
            {
                SourceRowIndex = 0,
                SheetNumber = string.Empty,
                SheetName = string.Empty,
                Reason = "No sheet rows to create.",
            });
        }

        // One transaction covers the whole batch. Every early return below rolls back first, so
        // disposal never finds it still open.
        using var txn = new Transaction(doc, TransactionName);
        txn.Start();
        try
        {
            for (int i = 0; i < assignments.Count; i++)
            {
                SheetAssignment assignment = assignments[i];
                SheetRow row = assignment.Row;
                ElementId titleBlockId = assignment.TitleBlockId;

                // This is checked before any API call, so the row is named in the failure instead
                // of surfacing as a Revit exception.
                if (titleBlockId is null || titleBlockId == ElementId.InvalidElementId)
                {
                    txn.RollBack();
                    return CreateSheetsResult.Failed(new CreateSheetsFailure
                    {
                        SourceRowIndex = row.SourceRowIndex,
                        SheetNumber = row.SheetNumber,
                        SheetName = row.SheetName,
                        Reason = "No title block assigned to this row.",
                    });
                }

                ViewSheet sheet;
                try
                {
                    sheet = ViewSheet.Create(doc, titleBlockId);
                }
                catch (Exception createEx)
                {
                    txn.RollBack();
                    return CreateSheetsResult.Failed(new CreateSheetsFailure
                    {
                        SourceRowIndex = row.SourceRowIndex,
                        SheetNumber = row.SheetNumber,
                        SheetName = row.SheetName,
                        Reason = createEx.Message,
                    });
                }

                // The number is set right after creation. A rejected number also undoes the sheets
                // from every earlier row.
                try
                {
                    sheet.SheetNumber = row.SheetNumber;
                }
                catch (Exception numberEx)
                {
                    // Revit rejects invalid Sheet Numbers (e.g. duplicates).
                    txn.RollBack();
                    return CreateSheetsResult.Failed(new CreateSheetsFailure
                    {
                        SourceRowIndex = row.SourceRowIndex,
                        SheetNumber = row.SheetNumber,
                        SheetName = row.SheetName,
                        Reason = $"Sheet number '{row.SheetNumber}' is invalid: {numberEx.Message}",
                    });
                }

                try
                {
                    sheet.Name = row.SheetName;
                }
                catch (Exception nameEx)
                {
                    txn.RollBack();
                    return CreateSheetsResult.Failed(new CreateSheetsFailure
                    {
                        SourceRowIndex = row.SourceRowIndex,
                        SheetNumber = row.SheetNumber,
                        SheetName = row.SheetName,
                        Reason = $"Sheet name '{row.SheetName}' is invalid: {nameEx.Message}",
                    });
                }
            }

            // A commit can end in a status other than Committed. That is reported as a batch-level
            // failure with row 0.
            TransactionStatus commitStatus = txn.Commit();
            if (commitStatus != TransactionStatus.Committed)
            {
                return CreateSheetsResult.Failed(new CreateSheetsFailure
                {
                    SourceRowIndex = 0,
                    SheetNumber = string.Empty,
                    SheetName = string.Empty,
                    Reason =
                        $"Transaction did not commit (status={commitStatus}).",
                });
            }

            // Reaching here means every assignment produced exactly one sheet, so the count equals
            // the input count.
            return CreateSheetsResult.Success(assignments.Count);
        }
        catch (Exception ex)
        {
            // Rolls back only a transaction still open. One already ended by Commit or by an inner
            // RollBack is left alone.
            if (txn.GetStatus() == TransactionStatus.Started)
            {
                try
                {
                    txn.RollBack();
                }
                catch
                {
                    // swallow rollback exceptions
                }
            }

            return CreateSheetsResult.Failed(new CreateSheetsFailure
            {
                SourceRowIndex = 0,
                SheetNumber = string.Empty,
                SheetName = string.Empty,
                Reason = ex.Message,
            });
        }
    }
}
