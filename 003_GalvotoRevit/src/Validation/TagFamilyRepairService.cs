/*
 * Sets a tag-family parameter, the one named by the constant below, to 0 on a set of project
 * families, and reports which families succeeded and which failed with a reason. It first records
 * each family's id, workset and name, then tries to write the parameter directly on the project
 * Family inside a project transaction. Families still unhandled go through a workset checkout that
 * requests the whole workset and then every element on it. Each then gets a central-status check,
 * a second direct attempt, and finally an EditFamily/LoadFamily round trip. The phases share the
 * caller's `failed` list and sets of blocked id values, so a family reported in one phase is
 * skipped in later ones.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Validation
{
    /// <summary>
    /// Stateless entry point; every call builds its own result lists, and all Revit writes happen
    /// through transactions opened by these methods.
    /// </summary>
    public static class TagFamilyRepairService
    {
        /// <summary>
        /// Built-in parameter id cast from an integer; the project-side probe and the
        /// family-document fallback both look the parameter up through this constant.
        /// </summary>
        private const BuiltInParameter RotateWithComponentParameter = (BuiltInParameter)(-1012807);

        /// <summary>
        /// Returns names of repaired families and (identifier, reason) pairs for failures. It opens
        /// its own transactions and calls EditFamily on projectDoc, so the caller must not hold an
        /// open transaction on that document, because Revit rejects starting one inside another. A
        /// family counts as repaired when the parameter is already 0, is set to 0, or is absent in
        /// the family document. Duplicate or null entries in `families` are dropped during the
        /// snapshot step.
        /// </summary>
        public static TagFamilyRepairResult DisableRotateWithComponent(
            Document projectDoc,
            IEnumerable<Family> families,
            IFamilyLoadOptions loadOptions)
        {
            var repaired = new List<string>();
            var failed = new List<(string Identifier, string Reason)>();

            // Snapshot ONLY stable identifiers (ElementId + Name) BEFORE
            // repair. Do not retain Family objects across EditFamily /
            // LoadFamily — Revit treats those as destructive reloads and
            // the prior project Family handles often resurface invalidated.
            // Re-resolve by id at use site, and catch-and-skip on failure.
            var targets = SnapshotFamilyTargets(projectDoc, families, failed);

            // Families repaired in place or blocked by central changes are
            // skipped by the checkout and reload phases below.
            var directRepairedFamilyIds = new HashSet<long>();
            // Families in this set already have a failure entry from Phase 1 and are excluded from
            // Phases 2 and 3, so each gets only one central-change reason.
            var centralBlockedFamilyIds = new HashSet<long>();

            // Phase 1 — change Rotate with Component directly on the loaded
            // project family, so families handled here need no workset
            // checkout and no reload.
            foreach (var (familyId, _, snapshotName) in targets)
            {
                // A family that no longer resolves is skipped silently here. It stays in the later
                // target list, where Phase 3 reports it as missing unless the checkout step
                // blocked it first.
                if (!RevitApiObjectGuard.TryGetValidElement<Family>(projectDoc, familyId, out var family))
                {
                    continue;
                }

                // Non-workshared and detached-untransmitted documents always pass this check, so
                // for them Phase 1 depends only on the parameter probe.
                if (TryGetCentralUpdateBlock(projectDoc, family.Id, out var centralReason))
                {
                    failed.Add((snapshotName, centralReason));
                    centralBlockedFamilyIds.Add(familyId.GetIdValue());
                    continue;
                }

                // False means the parameter was missing, read-only, failed to commit or threw.
                // Such families are neither repaired nor blocked, so they continue to the checkout
                // phase.
                if (TryDisableRotateWithComponentInProject(projectDoc, family))
                {
                    // Prefers the live name and falls back to the snapshot name when the current
                    // name is blank.
                    var repairedName = string.IsNullOrWhiteSpace(family.Name)
                        ? snapshotName
                        : family.Name;
                    repaired.Add(repairedName);
                    directRepairedFamilyIds.Add(familyId.GetIdValue());
                }
            }

            // Phase 2 — only families that Phase 1 neither repaired nor found
            // blocked by central changes get a worksharing checkout.
            var workshareTargets = targets
                .Where(target => !directRepairedFamilyIds.Contains(target.FamilyId.GetIdValue()) &&
                                 !centralBlockedFamilyIds.Contains(target.FamilyId.GetIdValue()))
                .ToList();
            // Id values returned here already have a failure entry written by the checkout
            // helpers; Phase 3 must not touch them.
            var blockedFamilyIds = EnsureFamilyWorksetsEditable(projectDoc, workshareTargets, failed);

            // Phase 3 — EditFamily/LoadFamily fallback paths. Families
            // that already passed Phase 1 are skipped; only families that
            // still need work get the heavy treatment.
            foreach (var (familyId, _, snapshotName) in workshareTargets)
            {
                // The checkout step has already recorded the reason, so the loop skips the family
                // without adding a second entry.
                if (blockedFamilyIds.Contains(familyId.GetIdValue()))
                {
                    continue;
                }

                if (!RevitApiObjectGuard.TryGetValidElement<Family>(projectDoc, familyId, out var family))
                {
                    failed.Add((snapshotName, "Family no longer exists in the project (possibly invalidated by a prior reload)."));
                    continue;
                }

                var familyName = string.IsNullOrWhiteSpace(family.Name) ? snapshotName : family.Name;

                // Checked again because the checkout ran in between. As in Phase 1, this returns
                // false at once for documents that are not workshared or are cleanly detached.
                if (TryGetCentralUpdateBlock(projectDoc, family.Id, out var centralReason))
                {
                    failed.Add((familyName, centralReason));
                    continue;
                }

                // Second direct attempt, now that any needed workset elements have been checked
                // out; only a second false result leads to the EditFamily/LoadFamily path below.
                if (TryDisableRotateWithComponentInProject(projectDoc, family))
                {
                    repaired.Add(familyName);
                    continue;
                }

                // The fallback returns a null Reason on success, so only the failure branch uses
                // it.
                var fallback = RepairSingleFamily(projectDoc, family, loadOptions);
                if (fallback.Success)
                {
                    repaired.Add(familyName);
                }
                else
                {
                    failed.Add((familyName, fallback.Reason));
                }
            }

            return new TagFamilyRepairResult
            {
                RepairedFamilies = repaired,
                FailedFamilies = failed
            };
        }

        /// <summary>
        /// Builds one (id, workset, name) entry per distinct family id value. Null or invalid
        /// Family objects are skipped without a failure entry. If reading a family throws, a
        /// "(unknown)" entry is added to `failed`. Example: inputs [A id 10, A id 10 again, null, B
        /// id 11 with a blank name] yield two targets, (10, ws, "A") and (11, ws, "Family 11").
        /// </summary>
        private static List<(ElementId FamilyId, WorksetId WorksetId, string SnapshotName)> SnapshotFamilyTargets(
            Document projectDoc,
            IEnumerable<Family> families,
            List<(string Identifier, string Reason)> failed)
        {
            var targets = new List<(ElementId FamilyId, WorksetId WorksetId, string SnapshotName)>();
            var seenFamilyIds = new HashSet<long>();
            // Read once so every target gets its workset from the same worksharing state.
            var isWorkshared = projectDoc.IsWorkshared;

            foreach (var family in families)
            {
                if (family == null)
                {
                    continue;
                }

                try
                {
                    if (!family.IsValidObject)
                    {
                        continue;
                    }

                    var familyId = family.Id;
                    var familyIdValue = familyId.GetIdValue();
                    // HashSet.Add returns false for an id value already seen, which drops the
                    // duplicate.
                    if (!seenFamilyIds.Add(familyIdValue))
                    {
                        continue;
                    }

                    var familyNameRaw = family.Name;
                    var familyName = string.IsNullOrWhiteSpace(familyNameRaw)
                        ? $"Family {familyIdValue}"
                        : familyNameRaw;
                    // Non-workshared documents get InvalidWorksetId. That value never reaches the
                    // workset checks, because EnsureFamilyWorksetsEditable returns before it reads
                    // workset ids for such documents.
                    var worksetId = isWorkshared
                        ? family.WorksetId
                        : WorksetId.InvalidWorksetId;

                    targets.Add((familyId, worksetId, familyName));
                }
                catch (Exception ex)
                {
                    // The name may be what failed to read, so the entry uses a fixed placeholder
                    // identifier.
                    failed.Add(("(unknown)", "Could not snapshot family identity: " + ex.Message));
                }
            }

            return targets;
        }

        /// <summary>
        /// Returns the id values of families that must not proceed to editing; each one gets
        /// exactly one reason in `failed`. The steps are: validate each target's workset, group
        /// families by workset, check out all worksets in one call, gather every element on each
        /// acquired workset plus the family itself, check out those elements in one call, require
        /// that all were acquired, and then block families that central reports as updated or
        /// deleted. The set is empty for non-workshared or cleanly detached documents.
        /// </summary>
        private static HashSet<long> EnsureFamilyWorksetsEditable(
            Document projectDoc,
            IReadOnlyList<(ElementId FamilyId, WorksetId WorksetId, string SnapshotName)> targets,
            List<(string Identifier, string Reason)> failed)
        {
            var blockedFamilyIds = new HashSet<long>();
            if (!projectDoc.IsWorkshared)
            {
                return blockedFamilyIds;
            }

            // Detached workshared documents that were not transmitted need
            // no checkout.
            if (IsCleanDetachedWorkshared(projectDoc))
            {
                return blockedFamilyIds;
            }

            WorksetTable worksetTable;
            try
            {
                // Without the table no workset can be validated, so every target is blocked with
                // the same message.
                worksetTable = projectDoc.GetWorksetTable();
            }
            catch (Exception ex)
            {
                foreach (var target in targets)
                {
                    AddFamilyFailureOnce(
                        blockedFamilyIds,
                        failed,
                        target,
                        "Could not inspect the family workset before reload: " + ex.Message);
                }

                return blockedFamilyIds;
            }

            // Both maps are keyed by the integer workset value. The first keeps one WorksetId per
            // workset for the checkout call; the second lists the families on it. Example:
            // families 10 and 11 on workset 5 and family 12 on workset 7 give {5:[10,11], 7:[12]},
            // and the single checkout call asks for worksets 5 and 7.
            var targetFamiliesByWorksetId = new Dictionary<int, WorksetId>();
            var targetsByWorksetId = new Dictionary<int, List<(ElementId FamilyId, string SnapshotName)>>();

            foreach (var target in targets)
            {
                var worksetId = target.WorksetId;
                var worksetValue = worksetId.IntegerValue;
                // Compared by integer value, because the snapshot stores InvalidWorksetId for
                // families with no usable workset.
                if (worksetValue == WorksetId.InvalidWorksetId.IntegerValue)
                {
                    AddFamilyFailureOnce(
                        blockedFamilyIds,
                        failed,
                        target,
                        "The family has no valid project workset, so Revit cannot safely reload it.");
                    continue;
                }

                try
                {
                    // A workset id the table does not know blocks only this family; other targets
                    // continue.
                    if (worksetTable.GetWorkset(worksetId) == null)
                    {
                        AddFamilyFailureOnce(
                            blockedFamilyIds,
                            failed,
                            target,
                            $"Could not find project workset {worksetValue}; the family was not reloaded.");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    AddFamilyFailureOnce(
                        blockedFamilyIds,
                        failed,
                        target,
                        $"Could not inspect family workset {worksetValue}: {ex.Message}");
                    continue;
                }

                if (!targetFamiliesByWorksetId.ContainsKey(worksetValue))
                {
                    targetFamiliesByWorksetId[worksetValue] = worksetId;
                }

                if (!targetsByWorksetId.TryGetValue(worksetValue, out var worksetTargets))
                {
                    worksetTargets = new List<(ElementId FamilyId, string SnapshotName)>();
                    targetsByWorksetId[worksetValue] = worksetTargets;
                }

                worksetTargets.Add((target.FamilyId, target.SnapshotName));
            }

            // Every target was blocked above, so there is nothing to check out.
            if (targetFamiliesByWorksetId.Count == 0)
            {
                return blockedFamilyIds;
            }

            // Sorted only to keep the logged id list stable.
            var requestedWorksetIds = targetFamiliesByWorksetId.Keys.OrderBy(id => id).ToList();
            var requestedWorksetIdSummary = string.Join(",", requestedWorksetIds);

            Trail.Checkpoint(
                "AutoTag.TagFamilyRepair.WorksetCheckout.Start",
                $"requested={targetFamiliesByWorksetId.Count} ids={requestedWorksetIdSummary}");

            ICollection<WorksetId> checkedOutWorksetIds;
            try
            {
                // One call covers all worksets. If it throws, every family in every group is
                // blocked with a per-workset message.
                checkedOutWorksetIds = WorksharingUtils.CheckoutWorksets(
                    projectDoc,
                    targetFamiliesByWorksetId.Values.ToList());
            }
            catch (Exception ex)
            {
                foreach (var hit in targetsByWorksetId)
                {
                    var worksetValue = hit.Key;
                    var worksetTargets = hit.Value;
                    var reason =
                        $"Could not automatically check out family workset {worksetValue}: {ex.Message}. " +
                        "It may be owned by another user or the model may be unavailable; retry after synchronizing or ask the owner to relinquish it.";

                    foreach (var (familyId, snapshotName) in worksetTargets)
                    {
                        AddFamilyFailureOnce(
                            blockedFamilyIds,
                            failed,
                            (familyId, targetFamiliesByWorksetId[worksetValue], snapshotName),
                            reason);
                    }
                }

                return blockedFamilyIds;
            }

            // A null return is treated as empty, so every requested workset then fails the
            // membership test below. Ids are compared by integer value.
            var checkedOutWorksetIdSet = (checkedOutWorksetIds ?? Array.Empty<WorksetId>())
                .Select(id => id.IntegerValue)
                .ToHashSet();

            var checkedOutWorksetIdSummary = string.Join(
                ",",
                checkedOutWorksetIdSet.OrderBy(id => id));
            Trail.Checkpoint(
                "AutoTag.TagFamilyRepair.WorksetCheckout.Result",
                $"requested={targetFamiliesByWorksetId.Count} returned={checkedOutWorksetIdSet.Count} " +
                $"returnedIds={checkedOutWorksetIdSummary}");

            var workshareTargetsForCheckout = new List<(
                WorksetId WorksetId,
                IReadOnlyList<ElementId> WorksetElementIds,
                ElementId FamilyId,
                string SnapshotName)>();

            foreach (var hit in targetsByWorksetId)
            {
                var worksetValue = hit.Key;
                var worksetTargets = hit.Value;
                var worksetId = targetFamiliesByWorksetId[worksetValue];

                // A workset missing from the returned set blocks each of its families, with a
                // reason built from the current ownership diagnostics.
                if (!checkedOutWorksetIdSet.Contains(worksetValue))
                {
                    foreach (var (familyId, snapshotName) in worksetTargets)
                    {
                        var reason = BuildWorksetCheckoutFailureReason(projectDoc, worksetTable, worksetId, familyId);
                        AddFamilyFailureOnce(
                            blockedFamilyIds,
                            failed,
                            (familyId, worksetId, snapshotName),
                            reason);
                    }

                    continue;
                }

                try
                {
                    // Every element on the workset, deduplicated by id value, becomes part of what
                    // must be acquired before the family can be reloaded.
                    var worksetElementsById = new FilteredElementCollector(projectDoc)
                        .WherePasses(new ElementWorksetFilter(worksetId))
                        .ToElementIds()
                        .GroupBy(id => id.GetIdValue())
                        .ToDictionary(group => group.Key, group => group.First());

                    foreach (var target in worksetTargets)
                    {
                        var targetIdValue = target.FamilyId.GetIdValue();
                        // Ensures the family element itself is requested even when the workset
                        // filter did not return it, so each list holds at least the family id.
                        if (!worksetElementsById.ContainsKey(targetIdValue))
                        {
                            worksetElementsById[targetIdValue] = target.FamilyId;
                        }
                    }

                    // The same list object is shared by all families on this workset, so they all
                    // succeed or fail on the same element set.
                    var worksetElementIds = worksetElementsById.Values.ToList();
                    foreach (var familyTarget in worksetTargets)
                    {
                        workshareTargetsForCheckout.Add((
                            worksetId,
                            worksetElementIds,
                            familyTarget.FamilyId,
                            familyTarget.SnapshotName));
                    }
                }
                catch (Exception ex)
                {
                    var reason =
                        $"Could not enumerate the elements in family workset {worksetValue}: {ex.Message}. " +
                        "The family was not reloaded because Revit could not verify workset ownership.";

                    foreach (var (familyId, snapshotName) in worksetTargets)
                    {
                        AddFamilyFailureOnce(
                            blockedFamilyIds,
                            failed,
                            (familyId, worksetId, snapshotName),
                            reason);
                    }
                }
            }

            // No workset yielded an element list, so the element checkout call is skipped.
            if (workshareTargetsForCheckout.Count == 0)
            {
                return blockedFamilyIds;
            }

            ICollection<ElementId> checkedOutElementIds;
            try
            {
                // Union of all worksets' element lists, deduplicated by id value, sent in a single
                // CheckoutElements call.
                var elementCheckoutIds = workshareTargetsForCheckout
                    .SelectMany(target => target.WorksetElementIds)
                    .GroupBy(id => id.GetIdValue())
                    .Select(group => group.First())
                    .ToList();
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.ElementCheckout.Start",
                    $"requested={elementCheckoutIds.Count}");
                checkedOutElementIds = WorksharingUtils.CheckoutElements(projectDoc, elementCheckoutIds);
            }
            catch (Exception ex)
            {
                foreach (var target in workshareTargetsForCheckout)
                {
                    AddFamilyFailureOnce(
                        blockedFamilyIds,
                        failed,
                        (target.FamilyId, target.WorksetId, target.SnapshotName),
                        "Could not automatically acquire all family-workset elements before reload: " +
                        ex.Message + ". Another user may be borrowing part of the family, or the " +
                        "model may be unavailable; retry after synchronizing or ask the owner to relinquish it.");
                }

                return blockedFamilyIds;
            }

            // A null return becomes empty; because every element list contains at least the family
            // id, every target then fails the next check.
            var checkedOutElementIdSet = (checkedOutElementIds ?? Array.Empty<ElementId>())
                .Select(id => id.GetIdValue())
                .ToHashSet();
            Trail.Checkpoint(
                "AutoTag.TagFamilyRepair.ElementCheckout.Result",
                $"returned={checkedOutElementIdSet.Count}");

            foreach (var target in workshareTargetsForCheckout)
            {
                // Missing even one element from the family's workset list blocks the family.
                if (target.WorksetElementIds.Any(id => !checkedOutElementIdSet.Contains(id.GetIdValue())))
                {
                    AddFamilyFailureOnce(
                        blockedFamilyIds,
                        failed,
                        (target.FamilyId, target.WorksetId, target.SnapshotName),
                        "Revit could not acquire every element in the family workset before reload. " +
                        "Another user may be borrowing part of the family; ask them to relinquish it, then retry.");
                    continue;
                }

                try
                {
                    // Only UpdatedInCentral and DeletedInCentral block here; any other status lets
                    // the family continue.
                    var updateStatus = WorksharingUtils.GetModelUpdatesStatus(
                        projectDoc,
                        target.FamilyId);

                    if (updateStatus == ModelUpdatesStatus.UpdatedInCentral)
                    {
                        AddFamilyFailureOnce(
                            blockedFamilyIds,
                            failed,
                            (target.FamilyId, target.WorksetId, target.SnapshotName),
                            "The family has changes in central that are not in this local model. " +
                            "Reload Latest, then retry Auto Tag.");
                    }
                    else if (updateStatus == ModelUpdatesStatus.DeletedInCentral)
                    {
                        AddFamilyFailureOnce(
                            blockedFamilyIds,
                            failed,
                            (target.FamilyId, target.WorksetId, target.SnapshotName),
                            "The family was deleted in central and cannot be reloaded from " +
                            "this local model. Reload Latest and restore the family before retrying Auto Tag.");
                    }
                }
                catch
                {
                    // Central inspection is diagnostic. The checkout step above
                    // remains the authoritative write gate.
                }
            }

            return blockedFamilyIds;
        }

        /// <summary>
        /// Records a failure only the first time a family id value is blocked; later reasons for
        /// the same family are dropped, so the earliest reason is the one reported. The target's
        /// WorksetId is not used.
        /// </summary>
        private static void AddFamilyFailureOnce(
            HashSet<long> blockedFamilyIds,
            List<(string Identifier, string Reason)> failed,
            (ElementId FamilyId, WorksetId WorksetId, string SnapshotName) target,
            string reason)
        {
            if (blockedFamilyIds.Add(target.FamilyId.GetIdValue()))
            {
                failed.Add((target.SnapshotName, reason));
            }
        }

        /// <summary>
        /// Builds the user-facing message for a workset that the checkout call did not return. The
        /// status string is compared case-insensitively with the enum names. When GetCheckoutStatus
        /// threw, checkoutStatus stays "Unavailable", so the message falls through to the
        /// owner-known or no-owner wording.
        /// </summary>
        private static string BuildWorksetCheckoutFailureReason(
            Document projectDoc,
            WorksetTable worksetTable,
            WorksetId worksetId,
            ElementId familyId)
        {
            var diagnostics = DescribeWorksetOwnership(
                projectDoc,
                worksetTable,
                worksetId,
                familyId,
                out var reportedOwner,
                out var checkoutStatus);

            string ownerSummary;
            if (string.Equals(checkoutStatus, nameof(CheckoutStatus.OwnedByOtherUser), StringComparison.OrdinalIgnoreCase))
            {
                ownerSummary = string.IsNullOrWhiteSpace(reportedOwner)
                    ? "Revit's cached status says the family element is owned by another user."
                    : $"Revit's cached status reports the owner as '{reportedOwner}'.";
            }
            else if (string.Equals(checkoutStatus, nameof(CheckoutStatus.OwnedByCurrentUser), StringComparison.OrdinalIgnoreCase))
            {
                ownerSummary =
                    "Revit's cached status says the family element is owned by the current user, " +
                    "but the immediate checkout did not return the workset; the local ownership state is inconsistent or stale.";
            }
            else if (!string.IsNullOrWhiteSpace(reportedOwner))
            {
                ownerSummary =
                    $"Revit's cached worksharing data reports owner '{reportedOwner}'.";
            }
            else
            {
                ownerSummary =
                    "Revit did not report an owner, so this may be a stale local worksharing state or a central-model/permission issue.";
            }

            return
                $"The family workset {worksetId.IntegerValue} could not be made editable automatically. " +
                $"{ownerSummary} Worksharing diagnostics: {diagnostics}. " +
                "GalvoTo did not call EditFamily or LoadFamily after Revit refused the checkout. " +
                "Ask the reported owner to relinquish the workset, or Reload Latest/synchronize and retry.";
        }

        /// <summary>
        /// Produces space-separated key=value flags, for example "worksetEditable=0
        /// worksetOwnerKnown=1 familyCheckout=OwnedByOtherUser familyOwnerKnown=1". Owner names are
        /// never placed in this string; they leave only through reportedOwner. Each probe has its
        /// own try, so a failure in one still lets the other report.
        /// </summary>
        private static string DescribeWorksetOwnership(
            Document projectDoc,
            WorksetTable worksetTable,
            WorksetId worksetId,
            ElementId familyId,
            out string reportedOwner,
            out string checkoutStatus)
        {
            reportedOwner = string.Empty;
            checkoutStatus = "Unavailable";

            var parts = new List<string>();
            try
            {
                var workset = worksetTable.GetWorkset(worksetId);
                if (workset == null)
                {
                    parts.Add("workset=missing");
                }
                else
                {
                    parts.Add($"worksetEditable={(workset.IsEditable ? 1 : 0)}");

                    var owner = workset.Owner;
                    if (!string.IsNullOrWhiteSpace(owner))
                    {
                        reportedOwner = owner;
                    }

                    parts.Add($"worksetOwnerKnown={(string.IsNullOrWhiteSpace(owner) ? 0 : 1)}");
                }
            }
            catch (Exception ex)
            {
                parts.Add("worksetStatusError=" + ex.GetType().Name);
            }

            try
            {
                var status = WorksharingUtils.GetCheckoutStatus(
                    projectDoc,
                    familyId,
                    out var owner);
                checkoutStatus = status.ToString();

                // The workset owner takes precedence; the element owner is used only when the
                // workset reported none.
                if (string.IsNullOrWhiteSpace(reportedOwner) && !string.IsNullOrWhiteSpace(owner))
                {
                    reportedOwner = owner;
                }

                parts.Add("familyCheckout=" + checkoutStatus);
                parts.Add($"familyOwnerKnown={(string.IsNullOrWhiteSpace(owner) ? 0 : 1)}");
            }
            catch (Exception ex)
            {
                parts.Add("familyCheckoutError=" + ex.GetType().Name);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Returns true with a reason only for DeletedInCentral or UpdatedInCentral. The status is
        /// logged on each successful query. If the query throws, the result is false, so the caller
        /// goes on to the direct or fallback path.
        /// </summary>
        private static bool TryGetCentralUpdateBlock(
            Document projectDoc,
            ElementId familyId,
            out string reason)
        {
            reason = string.Empty;

            if (!projectDoc.IsWorkshared || IsCleanDetachedWorkshared(projectDoc))
            {
                return false;
            }

            try
            {
                var updateStatus = WorksharingUtils.GetModelUpdatesStatus(projectDoc, familyId);
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.CentralStatus",
                    $"familyId={familyId.GetIdValue()} status={updateStatus}");

                if (updateStatus == ModelUpdatesStatus.DeletedInCentral)
                {
                    reason =
                        "The family element was deleted in the Central Model. Reload Latest, then restore or reload the Air Terminal Tag family before retrying Auto Tag.";
                    return true;
                }

                if (updateStatus == ModelUpdatesStatus.UpdatedInCentral)
                {
                    reason =
                        "The family has changes in the Central Model that are not in this local model. Reload Latest, then retry Auto Tag.";
                    return true;
                }
            }
            catch
            {
                // Let the fallback/checkout path report the precise Revit exception.
            }

            return false;
        }

        /// <summary>
        /// True for a workshared document opened detached whose path is not reported as
        /// transmitted; such documents skip checkout and central checks.
        /// </summary>
        private static bool IsCleanDetachedWorkshared(Document projectDoc)
        {
            return projectDoc.IsWorkshared
                && projectDoc.IsDetached
                && !IsTransmittedDocument(projectDoc);
        }

        /// <summary>
        /// Blank paths and paths with the cloud prefix tested below return false without querying
        /// transmission data. Conversion or query errors also return false, which makes a detached
        /// document count as clean.
        /// </summary>
        private static bool IsTransmittedDocument(Document projectDoc)
        {
            var pathName = projectDoc.PathName;
            if (string.IsNullOrWhiteSpace(pathName) ||
                pathName.StartsWith("BIM360://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                return TransmissionData.IsDocumentTransmitted(
                    ModelPathUtils.ConvertUserVisiblePathToModelPath(pathName));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the parameter already reads 0, without opening a transaction, or when
        /// a project transaction sets it to 0, commits, and the value reads back as 0. A missing or
        /// read-only parameter, or any exception, returns false. Each outcome writes a checkpoint
        /// for diagnosis.
        /// </summary>
        private static bool TryDisableRotateWithComponentInProject(
            Document projectDoc,
            Family family)
        {
            Parameter rotationParam;
            try
            {
                rotationParam = family.get_Parameter(RotateWithComponentParameter);
            }
            catch (Exception ex)
            {
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.ProjectParameterProbe",
                    $"familyId={family.Id.GetIdValue()} probeError={ex.GetType().Name}");
                return false;
            }

            if (rotationParam == null)
            {
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.ProjectParameterProbe",
                    $"familyId={family.Id.GetIdValue()} present=0");
                return false;
            }

            bool isReadOnly;
            try
            {
                isReadOnly = rotationParam.IsReadOnly;
            }
            catch (Exception ex)
            {
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.ProjectParameterProbe",
                    $"familyId={family.Id.GetIdValue()} readOnlyProbeError={ex.GetType().Name}");
                return false;
            }

            Trail.Checkpoint(
                "AutoTag.TagFamilyRepair.ProjectParameterProbe",
                $"familyId={family.Id.GetIdValue()} present=1 writable={(!isReadOnly ? 1 : 0)}");

            if (isReadOnly)
            {
                return false;
            }

            try
            {
                // An already-disabled family counts as success, so the caller lists it as
                // repaired.
                if (rotationParam.AsInteger() == 0)
                {
                    Trail.Checkpoint(
                        "AutoTag.TagFamilyRepair.ProjectParameter.Complete",
                        $"familyId={family.Id.GetIdValue()} alreadyDisabled=1");
                    return true;
                }

                using (var txn = new Transaction(projectDoc, "Disable Rotate with Component on Project Family"))
                {
                    txn.Start();
                    rotationParam.Set(0);
                    // Both conditions are needed: a commit can end in a status other than
                    // Committed, and the re-read confirms the value actually stuck.
                    var committed = txn.Commit() == TransactionStatus.Committed &&
                                    rotationParam.AsInteger() == 0;
                    if (committed)
                    {
                        Trail.Checkpoint(
                            "AutoTag.TagFamilyRepair.ProjectParameter.Complete",
                            $"familyId={family.Id.GetIdValue()}");
                    }

                    return committed;
                }
            }
            catch (Exception ex)
            {
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.ProjectParameter.Error",
                    $"familyId={family.Id.GetIdValue()} type={ex.GetType().Name} " +
                    $"message={CompactDiagnosticText(ex.Message)}");
                return false;
            }
        }

        /// <summary>
        /// Opens the family with EditFamily, sets the parameter to 0 in a family-document
        /// transaction, and loads the result back with the caller's load options. The family
        /// document is closed without saving on every return path. Reason is null on success. A
        /// family document that lacks the parameter counts as success without any reload.
        /// </summary>
        private static (bool Success, string Reason) RepairSingleFamily(
            Document projectDoc,
            Family family,
            IFamilyLoadOptions loadOptions)
        {
            if (!family.IsEditable)
            {
                return (false, "Family is not editable (linked model or locked).");
            }

            Document familyDoc;
            try
            {
                // No family document exists yet if this throws, so there is nothing to close.
                familyDoc = projectDoc.EditFamily(family);
            }
            catch (Exception ex)
            {
                return (false, "Could not open family for editing: " + ex.Message);
            }

            try
            {
                var rotationParam = familyDoc.OwnerFamily?.get_Parameter(RotateWithComponentParameter);
                if (rotationParam == null)
                {
                    // Nothing to disable when the parameter is absent.
                    familyDoc.Close(false);
                    return (true, null);
                }

                using (var txn = new Transaction(familyDoc, "Disable Rotate with Component"))
                {
                    txn.Start();
                    rotationParam.Set(0);
                    // The commit status is not checked; the value re-read below decides success.
                    txn.Commit();

                    if (rotationParam.AsInteger() != 0)
                    {
                        familyDoc.Close(false);
                        return (false, "Family parameter remained enabled after attempted update.");
                    }
                }
            }
            catch (Exception ex)
            {
                familyDoc.Close(false);
                return (false, "Failed to modify family parameter: " + ex.Message);
            }

            // Read before LoadFamily, because the original Family handle may be invalid after the
            // reload.
            var familyIdForDiagnostics = family.Id.GetIdValue();
            // The using declaration keeps the failure subscription alive until the method returns,
            // covering LoadFamily and both summary reads.
            using var failureDiagnostics = new FamilyLoadFailureDiagnostics(projectDoc);

            Trail.Checkpoint(
                "AutoTag.TagFamilyRepair.LoadFamily.Start",
                $"familyId={familyIdForDiagnostics}");
            try
            {
                // The summary is taken straight after the load so it reflects only failures raised
                // while loading.
                var loadedFamily = familyDoc.LoadFamily(projectDoc, loadOptions);
                var failureEvidence = failureDiagnostics.GetSummary();

                // A null result is treated as a failure even though no exception was thrown.
                if (loadedFamily == null)
                {
                    CloseFamilyDocument(familyDoc);
                    var reason = AppendFailureDiagnostics(
                        "Revit returned null when reloading the modified family into the project.",
                        failureEvidence);
                    Trail.Fail(
                        "AutoTag.TagFamilyRepair.LoadFamily",
                        $"familyId={familyIdForDiagnostics} result=null failures={failureDiagnostics.Count} " +
                        $"diagnostics={CompactDiagnosticText(failureEvidence, 5000)}");
                    return (false, reason);
                }

                CloseFamilyDocument(familyDoc);
                Trail.Checkpoint(
                    "AutoTag.TagFamilyRepair.LoadFamily.Complete",
                    $"familyId={familyIdForDiagnostics} failures={failureDiagnostics.Count}");
                return (true, null);
            }
            catch (Exception ex)
            {
                var failureEvidence = failureDiagnostics.GetSummary();
                var reason = AppendFailureDiagnostics(
                    "Failed to reload family into project: " + ex.Message,
                    failureEvidence);
                Trail.Fail(
                    "AutoTag.TagFamilyRepair.LoadFamily",
                    $"familyId={familyIdForDiagnostics} result=exception type={ex.GetType().Name} " +
                    $"message={CompactDiagnosticText(ex.Message)} failures={failureDiagnostics.Count} " +
                    $"diagnostics={CompactDiagnosticText(failureEvidence, 5000)}");
                CloseFamilyDocument(familyDoc);
                return (false, reason);
            }
        }

        /// <summary>
        /// Always returns a non-empty suffix, so the reason states whether Revit reported any
        /// failure messages.
        /// </summary>
        private static string AppendFailureDiagnostics(string reason, string failureSummary)
        {
            if (string.IsNullOrWhiteSpace(failureSummary))
            {
                return
                    reason +
                    " Revit did not expose any FailuresProcessing messages for this load attempt.";
            }

            return reason + " Revit failure diagnostics: " + failureSummary;
        }

        /// <summary>
        /// Flattens CR/LF to spaces, trims, and truncates. Example: a 1500-character message with
        /// the default limit becomes its first 1200 characters plus "…". Null or blank input gives
        /// "&lt;empty&gt;".
        /// </summary>
        private static string CompactDiagnosticText(string? value, int maxLength = 1200)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "<empty>";
            }

            var normalized = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= maxLength
                ? normalized
                : normalized[..maxLength] + "…";
        }

        /// <summary>
        /// Closes without saving and swallows errors, so cleanup never replaces the failure reason
        /// the caller is about to return.
        /// </summary>
        private static void CloseFamilyDocument(Document familyDoc)
        {
            try
            {
                if (familyDoc.IsValidObject)
                {
                    familyDoc.Close(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Subscribes to the application-wide FailuresProcessing event in its constructor and
        /// unsubscribes in Dispose. Because the event is application-wide, failures from any
        /// document processed while subscribed are recorded. At most 32 messages are kept across
        /// all events.
        /// </summary>
        private sealed class FamilyLoadFailureDiagnostics : IDisposable
        {
            private const int MaxCapturedFailures = 32;
            private readonly Document _projectDoc;
            private readonly List<string> _messages = new();
            private bool _disposed;

            public FamilyLoadFailureDiagnostics(Document projectDoc)
            {
                _projectDoc = projectDoc;
                _projectDoc.Application.FailuresProcessing += OnFailuresProcessing;
            }

            public int Count => _messages.Count;

            public string GetSummary()
            {
                var combined = string.Join(" || ", _messages);
                // The joined summary is capped at 8000 characters plus an ellipsis.
                return combined.Length > 8000
                    ? combined[..8000] + "…"
                    : combined;
            }

            public void Dispose()
            {
                // Dispose is idempotent, so a second call never tries to unsubscribe again.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                try
                {
                    _projectDoc.Application.FailuresProcessing -= OnFailuresProcessing;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Only reads the failures and never resolves or deletes them. Any exception is
            /// swallowed, so capturing diagnostics cannot change how the load proceeds.
            /// </summary>
            private void OnFailuresProcessing(object? sender, FailuresProcessingEventArgs args)
            {
                try
                {
                    var failures = args.GetFailuresAccessor();
                    var transaction = CompactDiagnosticText(failures.GetTransactionName(), 200);

                    foreach (var failure in failures.GetFailureMessages())
                    {
                        // The cap is checked per message and across all events, so collection
                        // stops part way through a batch once 32 messages are stored.
                        if (_messages.Count >= MaxCapturedFailures)
                        {
                            break;
                        }

                        var failingIds = string.Join(
                            ",",
                            failure.GetFailingElementIds().Select(id => id.GetIdValue()));
                        var resolution = "none";
                        if (failure.HasResolutions())
                        {
                            try
                            {
                                resolution = CompactDiagnosticText(failure.GetDefaultResolutionCaption(), 200);
                            }
                            catch (Exception ex)
                            {
                                resolution = "unavailable:" + ex.GetType().Name;
                            }
                        }

                        var failureId = failure.GetFailureDefinitionId();
                        // Only this one failure definition is shown by name; any other is shown
                        // through its id's ToString.
                        var failureIdText = failureId == BuiltInFailures.EditingFailures.CannotEditDeletedWorkset
                            ? nameof(BuiltInFailures.EditingFailures.CannotEditDeletedWorkset)
                            : failureId.ToString();
                        var message =
                            $"transaction={transaction} severity={failure.GetSeverity()} " +
                            $"failureId={failureIdText} " +
                            $"failingElementIds=[{failingIds}] resolution={resolution} " +
                            $"description={CompactDiagnosticText(failure.GetDescriptionText(), 1200)}";
                        _messages.Add(message);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
