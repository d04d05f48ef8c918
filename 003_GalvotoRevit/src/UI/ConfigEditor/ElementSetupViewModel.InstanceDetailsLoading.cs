/*
 * Fills the editor's family list, content types, and family and tag type option lists for the
 * selected instance, and routes issue targets to the matching family or content type.
 * BeginLoadSelectedInstanceDetails resets everything first. It then loads at once, or, when the
 * project snapshot lacks element or tag types for the selected group, queues
 * LoadSelectedInstanceDetailsAfterSelectionRenders on the dispatcher at Background priority. The
 * counter _instanceDetailsLoadGeneration lets a queued load see that a newer selection has
 * superseded it. LoadFamilies rebuilds family rows from scratch, whereas
 * SyncFamiliesFromCurrentInstance keeps rows whose selector and index are unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Revit.Adapters;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Host.Abstractions;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using Galvoto.Revit.Validation;
using Galvoto.Revit.Adapters.Families;
using System.Windows.Threading;

namespace Galvoto.Revit.UI.ConfigEditor
{
    public sealed partial class ElementSetupViewModel : ObservableObject
    {
        /// <summary>
        /// Looks up the family row whose selector id matches the target ordinally; a blank id or no
        /// match leaves selection and expansion untouched. On a match every row is collapsed first,
        /// so only the target ends up expanded before it becomes SelectedFamily.
        /// </summary>
        private void SelectFamilyIssueTarget(ConfigEditorIssueTarget target)
        {
            if (string.IsNullOrWhiteSpace(target.SelectorId))
            {
                return;
            }

            var family = Families.FirstOrDefault(candidate =>
                string.Equals(candidate.Selector.Id, target.SelectorId, StringComparison.Ordinal));
            if (family is not null)
            {
                foreach (var candidate in Families)
                {
                    candidate.IsExpanded = false;
                }

                family.IsExpanded = true;
                SelectedFamily = family;
            }
        }

        /// <summary>
        /// Selects the content type whose Name matches the target ordinally; a blank or unmatched
        /// name keeps the current selection.
        /// </summary>
        private void SelectContentTypeIssueTarget(ConfigEditorIssueTarget target)
        {
            if (string.IsNullOrWhiteSpace(target.ContentType))
            {
                return;
            }

            var contentType = ContentTypes.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, target.ContentType, StringComparison.Ordinal));
            if (contentType is not null)
            {
                SelectedContentType = contentType;
            }
        }

        /// <summary>
        /// The generation is incremented before anything else, so a load already queued compares
        /// its captured number against the new value and stops.
        /// </summary>
        private void BeginLoadSelectedInstanceDetails()
        {
            var loadGeneration = ++_instanceDetailsLoadGeneration;

            // All lists and selections are cleared up front so the previous instance's families
            // never show while the new ones load; the delete-all command is re-evaluated because
            // the family list is now empty.
            Families.Clear();
            ContentTypes.Clear();
            FamilyTypeOptions.Clear();
            TagTypeOptions.Clear();
            InstanceDetailsLoadError = null;
            SetFamilySearchText(string.Empty);
            ClearSelectedFamily();
            ClearSelectedContentType();
            OnPropertyChanged(nameof(CanDeleteAllFamilies));
            ((DelegateCommand)DeleteAllFamiliesCommand).RaiseCanExecuteChanged();

            if (SelectedInstance is null)
            {
                IsLoadingInstanceDetails = false;
                return;
            }

            // When the snapshot already holds both type lists for the group, families load
            // synchronously, and a failure is reported through InstanceDetailsLoadError instead of
            // propagating.
            if (!NeedsProjectOptionReload())
            {
                IsLoadingInstanceDetails = false;
                try
                {
                    LoadFamilies();
                }
                catch (Exception ex)
                {
                    // A partial load could leave rows behind, so lists and selections are cleared
                    // again before the error message is set.
                    Families.Clear();
                    ContentTypes.Clear();
                    FamilyTypeOptions.Clear();
                    TagTypeOptions.Clear();
                    ClearSelectedFamily();
                    ClearSelectedContentType();
                    InstanceDetailsLoadError = $"Could not load project families. {ex.Message}";
                }

                return;
            }

            // Otherwise the loading flag is raised and the work is posted at Background priority,
            // which the dispatcher runs after higher-priority work such as rendering; the captured
            // loadGeneration travels with it.
            IsLoadingInstanceDetails = true;
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() => RunDeferred(
                    "LoadInstanceDetails",
                    () => LoadSelectedInstanceDetailsAfterSelectionRenders(loadGeneration))));
        }

        /// <summary>
        /// Returns true only when a runtime group is selected and the snapshot lacks its element
        /// types or its tag types. For example, a group present in ElementTypesByGroup but absent
        /// from TagTypesByGroup still returns true.
        /// </summary>
        private bool NeedsProjectOptionReload()
        {
            var group = GetSelectedRuntimeGroup();
            if (group is null)
            {
                return false;
            }

            var snapshot = _getProjectSnapshot();
            return !snapshot.ElementTypesByGroup.ContainsKey(group.Value)
                || !snapshot.TagTypesByGroup.ContainsKey(group.Value);
        }

        /// <summary>
        /// Returns at once if the view model was disposed or another
        /// BeginLoadSelectedInstanceDetails call has since incremented the generation, e.g.
        /// captured 3 while the field is now 4.
        /// </summary>
        private void LoadSelectedInstanceDetailsAfterSelectionRenders(int loadGeneration)
        {
            if (_isDisposed || loadGeneration != _instanceDetailsLoadGeneration)
            {
                return;
            }

            try
            {
                LoadFamilies();
                // Pending issue targets are applied only after loading, since the selectors look
                // rows up in Families and ContentTypes.
                ApplyPendingIssueTargetSelection();
            }
            catch (Exception ex)
            {
                // A failure from a superseded load is dropped so it cannot wipe the lists or set
                // an error for the newer selection.
                if (_isDisposed || loadGeneration != _instanceDetailsLoadGeneration)
                {
                    return;
                }

                Families.Clear();
                ContentTypes.Clear();
                FamilyTypeOptions.Clear();
                TagTypeOptions.Clear();
                ClearSelectedFamily();
                ClearSelectedContentType();
                InstanceDetailsLoadError = $"Could not load project families. {ex.Message}";
            }
            finally
            {
                // Only the current generation clears the loading flag; a stale load leaves it for
                // the newer load to reset.
                if (!_isDisposed && loadGeneration == _instanceDetailsLoadGeneration)
                {
                    IsLoadingInstanceDetails = false;
                }
            }
        }

        /// <summary>
        /// With reloadProjectOptions the family and tag type options are re-read from the project;
        /// otherwise only the views over the existing options are refreshed.
        /// </summary>
        private void LoadFamilies(bool reloadProjectOptions = true)
        {
            Families.Clear();
            ContentTypes.Clear();

            if (reloadProjectOptions)
            {
                FamilyTypeOptions.Clear();
                LoadFamilyTypeOptions();
                LoadTagTypeOptions();
            }
            else
            {
                RefreshFamilyTypeOptionsView();
                RefreshTagTypeOptionsView();
            }
            SetFamilySearchText(string.Empty);
            ClearSelectedFamily();
            ClearSelectedContentType();

            // Without a selected instance or configured groups the lists stay empty after the
            // reset above.
            if (SelectedInstance is null || _config?.Groups is null)
            {
                return;
            }

            GetSelectedGroupMapping();

            var instance = GetSelectedInstanceMapping();
            if (instance?.ElementFamilySelectors is null)
            {
                return;
            }

            // _preferredSelectorIndex is consumed once: it is read and cleared so a later load
            // does not reuse it.
            var preferredIndex = _preferredSelectorIndex;
            _preferredSelectorIndex = null;

            // index is the position in the saved selector list, not in Families, because hidden
            // selectors are skipped; each row keeps that original index as its SelectorIndex.
            for (var index = 0; index < instance.ElementFamilySelectors.Count; index++)
            {
                var selector = instance.ElementFamilySelectors[index];
                if (!IsSelectorVisibleForCurrentSource(selector))
                {
                    continue;
                }

                var family = CreateFamilyViewModel(
                    selector,
                    index,
                    preferredIndex.HasValue && index == preferredIndex.Value);
                Families.Add(family);
            }

            // The preferred value is clamped to the last row; for example, a preferred index of 5
            // with three rows selects row 2, and with no preference the first row is selected.
            if (Families.Count > 0)
            {
                var selectedIndex = preferredIndex.HasValue
                    ? Math.Min(preferredIndex.Value, Families.Count - 1)
                    : 0;
                SelectedFamily = Families[selectedIndex];
            }

            OnPropertyChanged(nameof(CanDeleteAllFamilies));
            ((DelegateCommand)DeleteAllFamiliesCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Updates Families in place to match the instance's visible selectors, each paired with
        /// its index in the full selector list. Rows are compared by position: extra trailing rows
        /// are removed, a row whose SelectorIndex and selector object (by reference) are unchanged
        /// only gets its inline issues reapplied, and every other position gets a newly created
        /// row.
        /// </summary>
        private void SyncFamiliesFromCurrentInstance()
        {
            if (SelectedInstance is null || _config?.Groups is null)
            {
                return;
            }

            var instance = GetSelectedInstanceMapping();
            var desiredSelectors = (instance?.ElementFamilySelectors
                    .Select((selector, index) => (Selector: selector, Index: index))
                    .Where(item => IsSelectorVisibleForCurrentSource(item.Selector)) ??
                    [])
                .ToArray();
            // The current selection is remembered by selector index so it can be restored after
            // rows are replaced.
            var previousSelectorIndex = SelectedFamily?.SelectorIndex;
            var preferredIndex = _preferredSelectorIndex;
            _preferredSelectorIndex = null;

            while (Families.Count > desiredSelectors.Length)
            {
                Families.RemoveAt(Families.Count - 1);
            }

            for (var index = 0; index < desiredSelectors.Length; index++)
            {
                var desired = desiredSelectors[index];
                var existing = index < Families.Count ? Families[index] : null;

                if (existing is not null &&
                    existing.SelectorIndex == desired.Index &&
                    ReferenceEquals(existing.Selector, desired.Selector))
                {
                    ApplyInlineIssuesToFamily(existing);
                    continue;
                }

                // A replaced row is expanded if it is the preferred selector; with no preference
                // it inherits the expansion state of the row it replaces, and a newly appended row
                // starts collapsed.
                var family = CreateFamilyViewModel(
                    desired.Selector,
                    desired.Index,
                    preferredIndex is not null
                        ? desired.Index == preferredIndex.Value
                        : existing?.IsExpanded ?? false);

                if (existing is null)
                {
                    Families.Add(family);
                }
                else
                {
                    Families[index] = family;
                }
            }

            if (Families.Count == 0)
            {
                ClearSelectedFamily();
                ClearSelectedContentType();
                ContentTypes.Clear();
            }
            else
            {
                // Selection falls back from the preferred index to the previous selection to the
                // first row; if the chosen index no longer exists, the first row is selected.
                var targetSelectorIndex = preferredIndex ?? previousSelectorIndex ?? Families[0].SelectorIndex;
                SelectedFamily = Families.FirstOrDefault(family => family.SelectorIndex == targetSelectorIndex)
                    ?? Families[0];
            }

            RefreshFamilyTypeOptionsView();
            RefreshTagTypeOptionsView();
            OnPropertyChanged(nameof(CanDeleteAllFamilies));
            ((DelegateCommand)DeleteAllFamiliesCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Builds a one-line label from non-blank, ordinally distinct names in first-seen order.
        /// For example, ["A", "B", "A", "C"] gives "A + 2 others", ["A", "B"] gives "A + 1 other",
        /// and no usable names give "Not configured".
        /// </summary>
        internal static string FormatFamilySummary(IEnumerable<string> familyNames)
        {
            var names = familyNames
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            return names.Length switch
            {
                0 => "Not configured",
                1 => names[0],
                2 => $"{names[0]} + 1 other",
                _ => $"{names[0]} + {names.Length - 1} others"
            };
        }

        /// <summary>
        /// Entries with blank family names are ignored for the summary, type lines and move
        /// targets. The concrete type count is computed only when exactly one family is listed,
        /// otherwise it is 0, and IgnoredMoveTarget is appended only when at least one family is
        /// listed. Content types are built after construction because BuildContentTypes takes the
        /// row itself.
        /// </summary>
        private FamilyViewModel CreateFamilyViewModel(ElementFamilySelector selector, int selectorIndex, bool isExpanded)
        {
            var group = GetSelectedRuntimeGroup();
            var familyTypes = selector.ElementFamilies
                .Where(entry => !string.IsNullOrWhiteSpace(entry.ElementFamilyName))
                .ToArray();
            var summaryText = FormatFamilySummary(familyTypes.Select(entry => entry.ElementFamilyName));

            var family = new FamilyViewModel(
                summaryText,
                selector,
                selectorIndex,
                isExpanded,
                true,
                HasUnusedFamilyTypeOption,
                false,
                group == ElementGroup.Pipe,
                PipeFlowValue.Parse(selector.PipeFlow),
                IsEmzPlacement,
                ResolveRowTypeLinesForDisplay(group, familyTypes, FamilyTypeOptions),
                familyTypes.Length == 1 ? EnumerateConcreteTypeNamesForFamily(familyTypes[0].ElementFamilyName).Count : 0,
                inlineIssueText: null,
                setPipeFlow: SetFamilyPipeFlow,
                setUseStandardPlacement: SetFamilyUseStandardPlacement,
                setEnabled: SetFamilyEnabled,
                selectFamily: family => SelectedFamily = family,
                duplicateFamily: DuplicateFamily,
                deleteFamily: DeleteFamily,
                moveFamily: MoveFamilyTo,
                targetInstances: familyTypes.Length == 0
                    ? GetTargetInstanceOptions()
                    : [.. GetTargetInstanceOptions(), new IgnoredMoveTarget()]);
            family.ReplaceContentTypes(BuildContentTypes(family));
            ApplyInlineIssuesToFamily(family);
            return family;
        }

        /// <summary>
        /// Replaces the option list with the project's types for the current group, then refreshes
        /// its view.
        /// </summary>
        private void LoadFamilyTypeOptions()
        {
            FamilyTypeOptions.Clear();

            foreach (var option in EnumerateProjectFamilyTypes())
            {
                FamilyTypeOptions.Add(option);
            }

            RefreshFamilyTypeOptionsView();
        }

        /// <summary>
        /// Returns nothing without a selected instance or group; a group absent from the snapshot
        /// yields only the saved types reported as missing.
        /// </summary>
        private IReadOnlyList<ElementFamilyTypeOptionViewModel> EnumerateProjectFamilyTypes()
        {
            var group = GetSelectedRuntimeGroup();
            if (SelectedInstance is null || group is null)
            {
                return Array.Empty<ElementFamilyTypeOptionViewModel>();
            }

            var snapshot = _getProjectSnapshot();
            var projectElementTypes = snapshot.ElementTypesByGroup.TryGetValue(group.Value, out var elementTypes)
                ? elementTypes
                : Array.Empty<ProjectElementType>();

            // Visible project types are grouped by family, and every type option carries its
            // family's total placed count and thumbnail. Ordering puts types with placed elements
            // first, then families with more placed elements, then family name, with the "*" type
            // ahead of named types. Missing saved types are appended after all project types
            // rather than mixed into that ordering.
            return projectElementTypes
                .Where(type => IsProjectElementTypeVisibleForCurrentSource(type))
                .GroupBy(type => type.FamilyName, StringComparer.Ordinal)
                .SelectMany(grouping =>
                {
                    var typesByName = SummarizeFamilyTypes(grouping);
                    var familyPlacedElementCount = typesByName.Sum(type => type.PlacedCount);
                    var familyPicture = _previews?.Thumbnail(group.Value, grouping.Key);
                    return typesByName.Select(type => new ElementFamilyTypeOptionViewModel(
                        grouping.Key,
                        type.TypeName,
                        type.DisplayTypeName,
                        type.PlacedCount,
                        familyPlacedElementCount)
                    {
                        FamilyPicture = familyPicture
                    });
                })
                .OrderByDescending(option => option.HasPlacedElements)
                .ThenByDescending(option => option.FamilyPlacedElementCount)
                .ThenBy(option => option.FamilyName, StringComparer.Ordinal)
                .ThenBy(option => option.TypeName == "*" ? 0 : 1)
                .ThenBy(option => option.TypeName, StringComparer.Ordinal)
                .Concat(EnumerateMissingSavedFamilyTypes(projectElementTypes))
                .ToArray();
        }

        /// <summary>
        /// Collapses duplicate type names within one family into one summary, sorted ordinally; the
        /// display name comes from the first duplicate and the count sums ActiveViewUsageCount. For
        /// example, two "Type A" entries with counts 2 and 3 become one summary with 5.
        /// </summary>
        private static FamilyTypeSummary[] SummarizeFamilyTypes(
            IEnumerable<ProjectElementType> familyTypes) =>
            familyTypes
                .GroupBy(type => type.TypeName, StringComparer.Ordinal)
                .OrderBy(types => types.Key, StringComparer.Ordinal)
                .Select(types => new FamilyTypeSummary(
                    types.Key,
                    types.First().DisplayTypeName,
                    types.Sum(type => type.ActiveViewUsageCount)))
                .ToArray();

        /// <summary>
        /// Collects saved type names from the visible selectors of every instance in the selected
        /// group that IsMissingElementFamilyType reports as absent from the project. Each becomes a
        /// missing option with zero counts and its type name as display name; repeats across
        /// instances collapse to one per family and type.
        /// </summary>
        private IReadOnlyList<ElementFamilyTypeOptionViewModel> EnumerateMissingSavedFamilyTypes(
            IReadOnlyList<ProjectElementType> projectElementTypes)
        {
            var setup = GetSelectedGroupMapping();
            if (setup is null)
            {
                return Array.Empty<ElementFamilyTypeOptionViewModel>();
            }

            var projectFamilyNames = projectElementTypes
                .Select(type => type.FamilyName)
                .ToHashSet(StringComparer.Ordinal);
            // The pair set uses default tuple equality, which compares the strings ordinally,
            // matching the ordinal family-name set.
            var projectFamilyTypes = projectElementTypes
                .Select(type => (type.FamilyName, type.TypeName))
                .ToHashSet();

            return setup.Instances
                .SelectMany(instance => instance.ElementFamilySelectors)
                .Where(IsSelectorVisibleForCurrentSource)
                .SelectMany(selector => selector.ElementFamilies)
                .SelectMany(entry => EnumerateSavedFamilyTypes(entry)
                    .Where(typeName => IsMissingElementFamilyType(entry.ElementFamilyName, typeName, projectFamilyNames, projectFamilyTypes))
                    .Select(typeName => new ElementFamilyTypeOptionViewModel(
                        entry.ElementFamilyName,
                        typeName,
                        typeName,
                        0,
                        0,
                        isMissing: true)))
                .DistinctBy(option => (option.FamilyName, option.TypeName))
                .OrderBy(option => option.FamilyName, StringComparer.Ordinal)
                .ThenBy(option => option.TypeName == "*" ? 0 : 1)
                .ThenBy(option => option.TypeName, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
