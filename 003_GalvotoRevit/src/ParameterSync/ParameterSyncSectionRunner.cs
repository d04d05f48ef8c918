/*
 * Runs one parameter sync section against the active Revit view, in two modes. Verify reads each
 * scoped element's source and target values for every mapping and counts the rows that differ.
 * Change reads the same rows with the target required to be writable and converts each differing
 * source value. It then applies them all inside a single transaction and calls Verify again to
 * report what still differs. Both modes share TryReadMappingRows, which reads the scoped elements
 * once per run and reuses them across mappings along with one parameter lookup. Any failure ends
 * the run with a single user error and no result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// Keeps no state between runs beyond the context accessor, so each call fetches the current
/// document and view afresh.
/// </summary>
internal sealed class ParameterSyncSectionRunner : IParameterSyncSectionRunner
{
    private readonly IRevitContextAccessor _contextAccessor;

    public ParameterSyncSectionRunner(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    /// <summary>
    /// Returns a result only when every mapping reads successfully; the first failing mapping's
    /// error is returned and earlier mapping results are dropped. For each mapping the result
    /// carries the row count as eligible elements, zero changes and, as the fourth value, the
    /// number of rows whose source and target differ, so a fully synced mapping reports zero there.
    /// </summary>
    public ParameterSyncVerifyOutcome Verify(ParameterSyncSectionDefinition section)
    {
        if (!TryValidateSectionBasics(section, ParameterSyncOperationKind.Verify, out ParameterSyncUserError? validationError))
        {
            return new ParameterSyncVerifyOutcome(null, validationError);
        }

        List<ParameterSyncMappingResult> mappingResults = new(section.ParameterMappings.Count);
        using ParameterSyncParameterLookup lookup = new();
        // Starts null so the first TryReadMappingRows call reads the scoped elements and hands
        // them back through the ref, and later mappings reuse that list. The lookup above is
        // shared by every value read in this call and disposed when Verify returns.
        IReadOnlyList<Element>? scopedElements = null;

        foreach (ParameterSyncParameterMapping mapping in section.ParameterMappings)
        {
            if (!TryReadMappingRows(
                    section,
                    mapping,
                    requireWritableTarget: false,
                    lookup,
                    ref scopedElements,
                    out IReadOnlyList<ParameterSyncSectionRow> rows,
                    out ParameterSyncUserError? error))
            {
                return new ParameterSyncVerifyOutcome(null, error);
            }

            // Example: 8 rows where 3 targets hold a value different from their source give a
            // pending count of 3.
            int pendingCount = rows.Count(static row => !ParameterSyncRuntimeHelpers.AreEqual(row.SourceValue, row.TargetValue));
            mappingResults.Add(new ParameterSyncMappingResult(mapping.MappingId, rows.Count, ChangedElementCount: 0, pendingCount));
        }

        return new ParameterSyncVerifyOutcome(new ParameterSyncVerifyResult(section.SectionId, mappingResults), null);
    }

    /// <summary>
    /// Stages all work before touching the model: every mapping is read and every differing value
    /// converted first, so a read or conversion error returns before any transaction starts. Only
    /// then are the writes applied in one transaction, which is rolled back on the first failed
    /// write or on any exception.
    /// </summary>
    public ParameterSyncChangeOutcome Change(ParameterSyncSectionDefinition section)
    {
        if (!TryValidateSectionBasics(section, ParameterSyncOperationKind.Change, out ParameterSyncUserError? validationError))
        {
            return new ParameterSyncChangeOutcome(null, validationError);
        }

        // The context is read here as well as in TryReadMappingRows so that a missing document or
        // an empty scope is reported before any mapping is read.
        RevitCommandContext context = _contextAccessor.GetRequiredContext();
        Document? document = context.Document;
        View? view = context.UiDocument?.ActiveView;
        if (document is null || view is null || section.Scope is null)
        {
            return new ParameterSyncChangeOutcome(
                null,
                ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    ParameterSyncOperationKind.Change,
                    ParameterSyncUserErrorCode.RevitReadFailed,
                    "Parameter Sync Tool",
                    "No active document or view found."));
        }

        // These elements are handed to the mapping loop through scopedElements, so every mapping
        // works on this same list instead of reading the scope again.
        IReadOnlyList<Element> initialScopedElements = ParameterSyncRuntimeHelpers.ReadScopedElements(document, view, section.Scope);
        if (initialScopedElements.Count == 0)
        {
            return new ParameterSyncChangeOutcome(
                null,
                ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    ParameterSyncOperationKind.Change,
                    ParameterSyncUserErrorCode.NoEligibleElementsInActiveView,
                    "Parameter Sync Tool",
                    $"No active-view elements were found for {ParameterSyncModel.FormatSectionLabel(section)}."));
        }

        List<ParameterSyncPlannedWrite> plannedWrites = new();
        // Records each mapping's row count so the no-op result below can still report how many
        // elements were scanned.
        List<(Guid mappingId, int eligibleElementCount)> mappingScanCounts = new(section.ParameterMappings.Count);
        using ParameterSyncParameterLookup lookup = new();
        IReadOnlyList<Element>? scopedElements = initialScopedElements;
        foreach (ParameterSyncParameterMapping mapping in section.ParameterMappings)
        {
            if (!TryReadMappingRows(
                    section,
                    mapping,
                    requireWritableTarget: true,
                    lookup,
                    ref scopedElements,
                    out IReadOnlyList<ParameterSyncSectionRow> rows,
                    out ParameterSyncUserError? error))
            {
                return new ParameterSyncChangeOutcome(null, error);
            }

            mappingScanCounts.Add((mapping.MappingId, rows.Count));
            // Only rows whose values differ become planned writes; rows already in sync are not
            // written.
            foreach (ParameterSyncSectionRow row in rows.Where(static row => !ParameterSyncRuntimeHelpers.AreEqual(row.SourceValue, row.TargetValue)).ToArray())
            {
                // Conversion takes the target snapshot as well as the source so the value can be
                // shaped to the target's storage; one failed row ends the whole run with nothing
                // written.
                if (!ParameterSyncRuntimeHelpers.TryConvertToTargetValue(
                        row.SourceValue,
                        row.TargetValue,
                        out ParameterSyncConvertedValue converted,
                        out string conversionError))
                {
                    return new ParameterSyncChangeOutcome(
                        null,
                        ParameterSyncRuntimeHelpers.BuildError(
                            section,
                            ParameterSyncOperationKind.Change,
                            ParameterSyncUserErrorCode.IncompatibleValueConversion,
                            "Parameter Sync Tool",
                            $"Could not convert source value from \"{row.SourceParameterName}\" into target parameter \"{row.TargetParameterName}\" for {ParameterSyncModel.FormatSectionLabel(section)}. {conversionError}"));
                }

                plannedWrites.Add(new ParameterSyncPlannedWrite(mapping.MappingId, row.ElementIdValue, row.TargetParameterIdentity, converted));
            }
        }

        // When every row already matches, the run returns without opening a transaction, reporting
        // each mapping's scanned count with zero changed and zero unmatched.
        if (plannedWrites.Count == 0)
        {
            ParameterSyncMappingResult[] zeroCountResults = mappingScanCounts.Select(static entry => new ParameterSyncMappingResult(entry.mappingId, entry.eligibleElementCount, ChangedElementCount: 0, UnmatchedElementCount: 0)).ToArray();
            return new ParameterSyncChangeOutcome(new ParameterSyncChangeResult(section.SectionId, zeroCountResults), null);
        }

        using Transaction transaction = new(document, "Galvoto - Parameter Sync");
        // All planned writes across all mappings share this one transaction, so they are committed
        // together or not at all.
        transaction.Start();
        try
        {
            foreach (ParameterSyncPlannedWrite write in plannedWrites)
            {
                // Elements are fetched again by id because the rows hold only the id value; an
                // element that can no longer be resolved rolls back every write made so far.
                if (!RevitApiObjectGuard.TryGetValidElement(document, write.ElementIdValue, out Element? element))
                {
                    transaction.RollBack();
                    return new ParameterSyncChangeOutcome(
                        null,
                        ParameterSyncRuntimeHelpers.BuildError(
                            section,
                            ParameterSyncOperationKind.Change,
                            ParameterSyncUserErrorCode.RuntimeWriteFailed,
                            "Parameter Sync Tool",
                            $"Element {write.ElementIdValue} no longer exists for {ParameterSyncModel.FormatSectionLabel(section)}."));
                }

                // The failure code comes from the write helper, so the reported error code can
                // differ from RuntimeWriteFailed.
                if (!ParameterSyncRuntimeHelpers.TryWriteBoundValue(
                        element,
                        write.TargetParameterIdentity,
                        write.Value,
                        out string writeError,
                        out ParameterSyncUserErrorCode writeErrorCode))
                {
                    transaction.RollBack();
                    return new ParameterSyncChangeOutcome(
                        null,
                        ParameterSyncRuntimeHelpers.BuildError(
                            section,
                            ParameterSyncOperationKind.Change,
                            writeErrorCode,
                            "Parameter Sync Tool",
                            $"Could not update element {write.ElementIdValue} for {ParameterSyncModel.FormatSectionLabel(section)}. {writeError}"));
                }
            }

            transaction.Commit();
        }
        catch (Exception ex)
        {
            // Catches exceptions thrown by the writes or by Commit; the rollback discards every
            // write made in this transaction.
            transaction.RollBack();
            return new ParameterSyncChangeOutcome(
                null,
                ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    ParameterSyncOperationKind.Change,
                    ParameterSyncUserErrorCode.RuntimeWriteFailed,
                    "Parameter Sync Tool",
                    $"Change failed for {ParameterSyncModel.FormatSectionLabel(section)}. {ex.Message}"));
        }

        // Runs only after a successful commit. Verify reads the context and scope afresh, so its
        // counts reflect the model after the writes; if it fails, the committed changes stay in
        // the document while the outcome carries only Verify's error.
        ParameterSyncVerifyOutcome verifyOutcome = Verify(section);
        if (!verifyOutcome.IsSuccess || verifyOutcome.Result is null)
        {
            return new ParameterSyncChangeOutcome(null, verifyOutcome.Error);
        }

        // Merges the fresh verification with the plan: eligible and unmatched counts come from
        // Verify, and the changed count is the number of planned writes with the same mapping id.
        // Example: a mapping with 10 rows, 3 of them different, plans 3 writes and after a full
        // sync reports 10 eligible, 3 changed, 0 unmatched.
        ParameterSyncMappingResult[] mappingResults = verifyOutcome.Result.MappingResults
            .Select(vr => new ParameterSyncMappingResult(
                vr.MappingId,
                vr.EligibleElementCount,
                ChangedElementCount: plannedWrites.Count(w => w.MappingId == vr.MappingId),
                vr.UnmatchedElementCount))
            .ToArray();

        return new ParameterSyncChangeOutcome(new ParameterSyncChangeResult(section.SectionId, mappingResults), null);
    }

    /// <summary>
    /// Shared first check for both modes: the helper's selection validation runs first and its
    /// error wins; only after that is a missing scope reported, under the MissingFamilyType code.
    /// </summary>
    private bool TryValidateSectionBasics(
        ParameterSyncSectionDefinition section,
        ParameterSyncOperationKind operation,
        out ParameterSyncUserError? error)
    {
        error = ParameterSyncRuntimeHelpers.ValidateSelection(section, operation);
        if (error is not null)
        {
            return false;
        }

        if (section.Scope is null)
        {
            error = ParameterSyncRuntimeHelpers.BuildError(
                section,
                operation,
                ParameterSyncUserErrorCode.MissingFamilyType,
                "Parameter Sync Tool",
                "Select what to sync first.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds one row per scoped element for a single mapping, or fails on the first problem found.
    /// requireWritableTarget also selects the operation kind recorded in errors: true reports as
    /// Change, false as Verify. Every scoped element must yield both parameters with a supported
    /// value, and one element that does not fails the whole mapping.
    /// </summary>
    private bool TryReadMappingRows(
        ParameterSyncSectionDefinition section,
        ParameterSyncParameterMapping mapping,
        bool requireWritableTarget,
        ParameterSyncParameterLookup lookup,
        ref IReadOnlyList<Element>? scopedElements,
        out IReadOnlyList<ParameterSyncSectionRow> rows,
        out ParameterSyncUserError? error)
    {
        // Assigned before any early return so the out parameter is always set, and stays empty on
        // failure.
        rows = Array.Empty<ParameterSyncSectionRow>();
        RevitCommandContext context = _contextAccessor.GetRequiredContext();
        Document? document = context.Document;
        View? view = context.UiDocument?.ActiveView;
        if (document is null || view is null || section.Scope is null)
        {
            error = ParameterSyncRuntimeHelpers.BuildError(
                section,
                requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                ParameterSyncUserErrorCode.RevitReadFailed,
                "Parameter Sync Tool",
                "No active document or view found.");
            return false;
        }

        if (mapping.SourceParameter is null)
        {
            error = ParameterSyncRuntimeHelpers.BuildError(
                section,
                requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                ParameterSyncUserErrorCode.MissingSourceParameter,
                "Parameter Sync Tool",
                "Select a source parameter first.");
            return false;
        }

        if (mapping.TargetParameter is null)
        {
            error = ParameterSyncRuntimeHelpers.BuildError(
                section,
                requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                ParameterSyncUserErrorCode.MissingTargetParameter,
                "Parameter Sync Tool",
                "Select a target parameter first.");
            return false;
        }

        // ??= reads the scope only when the caller passed null and stores the list back into the
        // caller's variable, so a run reads its scope at most once.
        IReadOnlyList<Element> scoped = scopedElements ??= ParameterSyncRuntimeHelpers.ReadScopedElements(document, view, section.Scope);
        if (scoped.Count == 0)
        {
            error = ParameterSyncRuntimeHelpers.BuildError(
                section,
                requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                ParameterSyncUserErrorCode.NoEligibleElementsInActiveView,
                "Parameter Sync Tool",
                $"No active-view elements were found for {ParameterSyncModel.FormatSectionLabel(section)}.");
            return false;
        }

        List<ParameterSyncSectionRow> builtRows = new(scoped.Count);
        foreach (Element element in scoped)
        {
            // Both reads share the lookup and also return the display name and whether the
            // parameter can be written; the source's writability goes unused.
            if (!ParameterSyncRuntimeHelpers.TryReadBoundValue(document, element, mapping.SourceParameter, out ParameterSyncParameterValueSnapshot? sourceValue, out string sourceParameterName, out bool sourceIsWritable, lookup))
            {
                error = ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                    ParameterSyncUserErrorCode.SourceParameterMissing,
                    "Parameter Sync Tool",
                    $"Source parameter \"{mapping.SourceParameter.DefinitionName}\" was not found on all elements in {ParameterSyncModel.FormatSectionLabel(section)}.");
                return false;
            }

            if (!ParameterSyncRuntimeHelpers.TryReadBoundValue(document, element, mapping.TargetParameter, out ParameterSyncParameterValueSnapshot? targetValue, out string targetParameterName, out bool targetIsWritable, lookup))
            {
                error = ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                    ParameterSyncUserErrorCode.TargetParameterMissing,
                    "Parameter Sync Tool",
                    $"Target parameter \"{mapping.TargetParameter.DefinitionName}\" was not found on all elements in {ParameterSyncModel.FormatSectionLabel(section)}.");
                return false;
            }

            // Checked only for Change, and before the null-value check, so a read-only target with
            // an unsupported type is reported as not writable.
            if (requireWritableTarget && !targetIsWritable)
            {
                error = ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    ParameterSyncOperationKind.Change,
                    ParameterSyncUserErrorCode.TargetParameterNotWritable,
                    "Parameter Sync Tool",
                    $"Target parameter \"{mapping.TargetParameter.DefinitionName}\" is read-only for {ParameterSyncModel.FormatSectionLabel(section)}.");
                return false;
            }

            // A read can succeed yet yield no snapshot; the message treats that as a storage type
            // outside string, integer, double and ElementId.
            if (sourceValue is null || targetValue is null)
            {
                error = ParameterSyncRuntimeHelpers.BuildError(
                    section,
                    requireWritableTarget ? ParameterSyncOperationKind.Change : ParameterSyncOperationKind.Verify,
                    ParameterSyncUserErrorCode.ParameterSelectionInvalid,
                    "Parameter Sync Tool",
                    $"Only string, integer, double, and ElementId parameters are supported for {ParameterSyncModel.FormatSectionLabel(section)}.");
                return false;
            }

            // The row keeps the element's id value rather than the element, and takes its storage
            // kind from the target snapshot.
            builtRows.Add(new ParameterSyncSectionRow(
                element.Id.GetIdValue(),
                mapping.SourceParameter,
                mapping.TargetParameter,
                sourceParameterName,
                targetParameterName,
                targetValue.StorageKind,
                sourceValue,
                targetValue));
        }

        rows = builtRows;
        error = null;
        return true;
    }
}
