/*
 * Builds the editor's draft edits for moving an element family selector between instances of the
 * selected group, and supports the editor's content-binding and tag-type lists. A move first keeps
 * only the selector's tag bindings the target instance can display and asks for confirmation if
 * any are dropped. It then marks the family as moving and defers the edit to a background
 * dispatcher pass. The deferred step removes the selector from the source instance, adds the
 * trimmed copy to the target and commits the result as one draft edit. The other helpers rebuild
 * selector lists, trigger-settings lists and binding ids without mutating the records they are
 * given, and filter and load the family-type, content-type and tag-type pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel
{
    /// <summary>
    /// Lists the sibling instances of the selected instance that can receive a
    /// moved selector, skipping instances that support no content for the group.
    /// </summary>
    private IReadOnlyList<MoveTarget> GetTargetInstanceOptions()
    {
        // With no selected instance there is nothing to move from, so no targets are offered.
        if (SelectedInstance == null) return Array.Empty<MoveTarget>();

        var currentName = SelectedInstance.Name;
        var group = GetSelectedRuntimeGroup();
        // Targets are compared by ordinal name, so only the current instance is excluded. When no
        // runtime group is selected, the support check is skipped and every sibling instance is
        // offered.
        return SelectedInstance.ParentGroup.Instances
            .Where(instance => !string.Equals(instance.Name, currentName, StringComparison.Ordinal))
            .Where(instance => group == null
                || InstanceBehaviorRegistry
                    .GetSupportedContentTypes(group.Value, instance.Name, PipeFlow.Pressurized).Count > 0)
            .Select(instance => new InstanceMoveTarget(instance.Name, instance.DisplayName))
            .ToList();
    }

    /// <summary>
    /// Moves a family to an instance or to the ignored pool using the same
    /// confirmation, dispatcher and draft-edit path as explicit move buttons.
    /// </summary>
    private void MoveFamilyTo(FamilyViewModel family, MoveTarget target)
    {
        switch (target)
        {
            case InstanceMoveTarget instanceTarget:
                MoveFamilyToInstance(family, instanceTarget.InstanceName);
                break;
            case IgnoredMoveTarget:
                MoveFamilyToIgnored(family);
                break;
        }
    }

    /// <summary>
    /// Moves a selector between isolated instances. The move is deliberately
    /// one sparse draft edit so Save and revert remain the only persistence path.
    /// </summary>
    private void MoveFamilyToInstance(FamilyViewModel family, string targetInstanceName)
    {
        // Returns early while the family is busy, when there is no config to edit, or when the
        // target is the current instance.
        if (family.IsBusy || SelectedInstance == null || _config?.Groups == null) return;
        if (string.Equals(SelectedInstance.Name, targetInstanceName, StringComparison.Ordinal)) return;

        // Group and source names are captured now, because the deferred step runs after the
        // selection may have changed.
        var groupName = GetSelectedConfigGroupName();
        var sourceInstanceName = GetSelectedConfigInstanceName();
        var filteredBindings = FilterBindingsForTargetInstance(
            family.Selector.PhysicalTagBindings, GetSelectedRuntimeGroup(), targetInstanceName);
        // Computes the content types the move would lose. For example, if the bindings cover Flow
        // and Size and the target supports only Size, this yields [Flow] and the prompt below
        // appears.
        var removedContentTypes = family.Selector.PhysicalTagBindings
            .SelectMany(binding => binding.CoveredContentTypes)
            .Except(filteredBindings.SelectMany(binding => binding.CoveredContentTypes))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(contentType => contentType, StringComparer.Ordinal)
            .ToList();

        // The prompt appears only when something would be lost; a move that loses nothing proceeds
        // without asking.
        if (removedContentTypes.Count > 0)
        {
            var confirmed = MessageBox.Show(
                $"'{targetInstanceName}' cannot display {string.Join(", ", removedContentTypes)}. " +
                "Moving this selector drops those tag bindings. Continue?",
                "Move Element Family",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
            if (!confirmed) return;
        }

        // IsMoving is set before the deferral so the busy state can show before the edit runs.
        // Background priority runs below WPF's render priority.
        family.IsMoving = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(
            DispatcherPriority.Background,
            new Action(() => RunDeferred("MoveFamily", () =>
                MoveFamilyToAfterBusyStateRenders(
                    family,
                    targetInstanceName,
                    groupName,
                    sourceInstanceName,
                    filteredBindings))));
    }

    private void MoveFamilyToAfterBusyStateRenders(
        FamilyViewModel family,
        string targetInstanceName,
        string groupName,
        string sourceInstanceName,
        IReadOnlyList<PhysicalTagBindingJson> filteredBindings)
    {
        try
        {
            if (_config?.Groups == null) return;
            // The copy keeps every selector property except the bindings, which are replaced by
            // the trimmed list.
            var movedSelector = family.Selector with
            {
                PhysicalTagBindings = filteredBindings
            };
            // Removal uses the selector's index in the source instance of the current config, so
            // it runs against _config before the target gets the new selector.
            var base_ = RemoveSelectorFromSparseConfig(
                _config, groupName, sourceInstanceName, family.SelectorIndex);
            var draft = AddSelectorToSparseConfig(
                base_, groupName, targetInstanceName, movedSelector);
            CommitDraftEdit(draft);
        }
        finally
        {
            // Runs on the early return and on any exception, so the family is never left marked as
            // moving.
            family.IsMoving = false;
        }
    }

    private static IReadOnlyList<PhysicalTagBindingJson> FilterBindingsForTargetInstance(
        IReadOnlyList<PhysicalTagBindingJson> bindings,
        ElementGroup? group,
        string targetInstanceName)
    {
        // Without a runtime group the target's support cannot be looked up, so the bindings pass
        // through unchanged.
        if (group == null || bindings.Count == 0) return bindings;

        // PipeFlow.Pressurized matches the check in GetTargetInstanceOptions, so the offered targets
        // and the filtering agree.
        var supportedContent = Galvoto.Compute.Configuration.InstanceBehaviorRegistry
            .GetSupportedContentTypes(group.Value, targetInstanceName, PipeFlow.Pressurized)
            .Select(ct => ct.ToString())
            .ToHashSet(StringComparer.Ordinal);
        // A target that supports no content drops every binding.
        if (supportedContent.Count == 0) return Array.Empty<PhysicalTagBindingJson>();

        var result = bindings
            .Select(binding =>
            {
                var coveredContent = binding.CoveredContentTypes
                    .Where(supportedContent.Contains)
                    .ToList();
                // Each binding keeps only its supported content types and is dropped if none
                // remain. For example, a binding covering [Flow, Size] against support {Size}
                // becomes [Size], and one covering only [Flow] is removed.
                return coveredContent.Count == 0
                    ? null
                    : binding with { CoveredContentTypes = coveredContent };
            })
            .Where(binding => binding != null)
            .Cast<PhysicalTagBindingJson>()
            .ToList();
        return result;
    }

    private static TagMappingConfiguration RemoveSelectorFromSparseConfig(
        TagMappingConfiguration config, string groupName, string instanceName, int selectorIndex)
    {
        var groupMapping = config.Groups.FirstOrDefault(group =>
            string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal));
        // An unknown group name leaves the config unchanged.
        if (groupMapping == null) return config;

        // The selector is removed only from the named instance, but the filter drops every
        // instance in the group that has no selectors, which keeps the config sparse.
        var instances = groupMapping.Instances
            .Select(instance => string.Equals(instance.InstanceName, instanceName, StringComparison.Ordinal)
                ? instance with
                {
                    ElementFamilySelectors = RemoveAt(instance.ElementFamilySelectors, selectorIndex)
                }
                : instance)
            .Where(instance => instance.ElementFamilySelectors.Count > 0)
            .ToArray();

        // A group with no instances left is removed entirely. ReferenceEquals targets the exact
        // group object that was found, not other groups with the same name.
        var groups = instances.Length == 0
            ? config.Groups.Where(group => !ReferenceEquals(group, groupMapping)).ToArray()
            : config.Groups.Select(group => ReferenceEquals(group, groupMapping)
                ? group with { Instances = instances }
                : group).ToArray();
        return config with { Groups = groups };
    }

    private static TagMappingConfiguration RemoveInstanceFromSparseConfig(
        TagMappingConfiguration config, string groupName, string instanceName)
    {
        var groupMapping = config.Groups.FirstOrDefault(group =>
            string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal));
        if (groupMapping == null) return config;

        // Removes every instance with that name; the group is then dropped or rebuilt by the same
        // rule as selector removal.
        var instances = groupMapping.Instances
            .Where(instance =>
                !string.Equals(instance.InstanceName, instanceName, StringComparison.Ordinal))
            .ToArray();
        var groups = instances.Length == 0
            ? config.Groups.Where(group => !ReferenceEquals(group, groupMapping)).ToArray()
            : config.Groups.Select(group => ReferenceEquals(group, groupMapping)
                ? group with { Instances = instances }
                : group).ToArray();
        return config with { Groups = groups };
    }

    /// <summary>
    /// An index outside the list removes nothing and returns a copy of the input.
    /// </summary>
    private static IReadOnlyList<ElementFamilySelector> RemoveAt(
        IReadOnlyList<ElementFamilySelector> selectors, int index) =>
        selectors.Where((_, selectorIndex) => selectorIndex != index).ToArray();

    private static IReadOnlyDictionary<string, DuctAtomicTriggerSettingsJson> BuildAtomicTriggerSettingsMap(ElementFamilySelector selector)
    {
        var result = new Dictionary<string, DuctAtomicTriggerSettingsJson>(StringComparer.Ordinal);
        // A selector with no trigger settings yields an empty map rather than null.
        if (selector.AtomicTriggerSettings == null)
        {
            return result;
        }

        foreach (var setting in selector.AtomicTriggerSettings)
        {
            // If a content type appears more than once, the last entry wins.
            result[setting.ContentType] = setting.TriggerSettings;
        }

        return result;
    }

    private static IReadOnlyList<EditorContentBinding> EnumerateEditableContentBindings(ElementFamilySelector selector)
    {
        var settingsByContent = BuildAtomicTriggerSettingsMap(selector);
        var result = new List<EditorContentBinding>();
        var consumed = new HashSet<string>(StringComparer.Ordinal);

        // Builds one editor entry per distinct, non-blank content type covered by each binding.
        foreach (var binding in selector.PhysicalTagBindings)
        {
            var coveredContentTypes = binding.CoveredContentTypes
                .Where(contentType => !string.IsNullOrWhiteSpace(contentType))
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            foreach (var contentTypeName in coveredContentTypes)
            {
                settingsByContent.TryGetValue(contentTypeName, out var contentSettings);
                // A disabled binding covering several content types is split, so each content type
                // gets its own entry and a newly generated id. Enabled bindings, and bindings with
                // one content type, keep their id and full covered list.
                var splitDisabledContent = binding.IsEnabled == false && coveredContentTypes.Length > 1;
                result.Add(new EditorContentBinding(
                    contentTypeName,
                    splitDisabledContent ? CreatePhysicalBindingId(selector, contentTypeName) : binding.Id,
                    splitDisabledContent ? new[] { contentTypeName } : coveredContentTypes,
                    binding.TagFamilyName,
                    binding.TagFamilyTypeName,
                    contentSettings,
                    binding.IsEnabled));
                // Recording each content type stops the loop below from adding a second entry for
                // it.
                consumed.Add(contentTypeName);
            }
        }

        // Content types that have trigger settings but no binding get an entry with a null id,
        // empty tag names and disabled state.
        foreach (var (contentTypeName, settings) in settingsByContent)
        {
            if (consumed.Contains(contentTypeName))
            {
                continue;
            }

            result.Add(new EditorContentBinding(
                contentTypeName,
                null,
                new[] { contentTypeName },
                string.Empty,
                string.Empty,
                settings,
                false));
        }

        return result;
    }

    private static IReadOnlyList<AtomicContentTriggerSettingsJson>? UpsertAtomicTriggerSettings(
        IReadOnlyList<AtomicContentTriggerSettingsJson>? existingSettings,
        string contentTypeName,
        DuctAtomicTriggerSettingsJson? nextSettings)
    {
        // Any existing entry for the content type is removed first, so an update moves that entry
        // to the end of the list.
        var updatedSettings = (existingSettings ?? Array.Empty<AtomicContentTriggerSettingsJson>())
            .Where(setting => !string.Equals(setting.ContentType, contentTypeName, StringComparison.Ordinal))
            .ToList();

        // Passing null settings only removes the entry.
        if (nextSettings != null)
        {
            updatedSettings.Add(new AtomicContentTriggerSettingsJson(contentTypeName, nextSettings));
        }

        // An empty result becomes null, not an empty array.
        return updatedSettings.Count == 0 ? null : updatedSettings.ToArray();
    }

    private static IReadOnlyList<AtomicContentTriggerSettingsJson>? UpsertAtomicTriggerSettings(
        IReadOnlyList<AtomicContentTriggerSettingsJson>? existingSettings,
        IReadOnlyDictionary<string, DuctAtomicTriggerSettingsJson> nextByContentType)
    {
        var updatedSettings = existingSettings;
        // Applies each pair in turn through the single-type overload. An empty dictionary returns
        // the input unchanged, including null.
        foreach (var (contentTypeName, settings) in nextByContentType)
        {
            updatedSettings = UpsertAtomicTriggerSettings(updatedSettings, contentTypeName, settings);
        }

        return updatedSettings;
    }

    private static string CreatePhysicalBindingId(ElementFamilySelector selector, string contentTypeName)
    {
        // Ids are derived from the lowercased content type name and checked against the selector's
        // existing binding ids.
        var baseId = contentTypeName.ToLowerInvariant();
        var existingIds = selector.PhysicalTagBindings
            .Select(binding => binding.Id)
            .ToHashSet(StringComparer.Ordinal);
        if (!existingIds.Contains(baseId))
        {
            return baseId;
        }

        // Collisions get numeric suffixes starting at 2. For example, with "flow" and "flow-2"
        // taken, the result is "flow-3".
        var suffix = 2;
        while (true)
        {
            var candidate = $"{baseId}-{suffix}";
            if (!existingIds.Contains(candidate))
            {
                return candidate;
            }

            suffix++;
        }
    }

    private bool FilterFamilyTypeOption(object item)
    {
        // The default stays false, so the item is hidden if the callback never completes the
        // assignment.
        var isMatch = false;
        SafeCallback.Run("ConfigEditor.ElementSetup.FilterFamilyTypes", () =>
        {
            isMatch = FilterFamilyTypeOptionCore(item);
        });
        return isMatch;
    }

    private bool FilterFamilyTypeOptionCore(object item)
    {
        if (item is not ElementFamilyTypeOptionViewModel option)
        {
            return false;
        }

        // An option is shown only if it passes the search, the picker visibility check and the
        // view check.
        return MatchesFamilyTypeSearch(option)
               && IsFamilyTypeShownInPicker(option)
               && IsFamilyTypeInViewForPicker(option);
    }

    private bool MatchesFamilyTypeSearch(ElementFamilyTypeOptionViewModel option) =>
        string.IsNullOrWhiteSpace(FamilySearchText)
        || option.SearchText.Contains(FamilySearchText, StringComparison.OrdinalIgnoreCase)
        // Fuzzy matching for queries of 3+ characters
        || (FamilySearchText.Length >= 3 && FuzzyMatch.ContainsFuzzy(option.SearchText, FamilySearchText));

    private void LoadContentTypes()
    {
        // All lists and selections are reset first, so nothing stale remains when no family or
        // instance is selected.
        ContentTypes.Clear();
        SetTagTypeSearchText(string.Empty);
        ClearSelectedContentType();
        ClearSelectedTagTypeOption();

        if (SelectedFamily == null || SelectedInstance == null)
        {
            return;
        }

        // One shared snapshot per selected family: the tag-card list and the
        // content-binding list are projections of it.
        var sections = BuildContentTypes(SelectedFamily);
        SelectedFamily.ReplaceContentTypes(sections);
        SelectedFamily.ReplaceTagBindingCards(BuildTagBindingCards(SelectedFamily, sections));
        foreach (var section in sections)
        {
            ContentTypes.Add(section);
        }

        // The first section is selected by default so the detail pane has content right away.
        if (ContentTypes.Count > 0)
        {
            SelectedContentType = ContentTypes[0];
        }
    }

    private void LoadTagTypeOptions()
    {
        // Rebuilds the options from the project snapshot, then refreshes the view so its filter
        // and sort apply to the new items.
        TagTypeOptions.Clear();
        var loadedTagTypes = EnumerateProjectTagTypes();
        foreach (var tagType in loadedTagTypes)
        {
            TagTypeOptions.Add(tagType);
        }

        RefreshTagTypeOptionsView();
    }

    private IReadOnlyList<TagTypeOptionViewModel> EnumerateProjectTagTypes()
    {
        var selectedGroup = GetSelectedRuntimeGroup();
        if (SelectedInstance == null ||
            selectedGroup == null)
        {
            return Array.Empty<TagTypeOptionViewModel>();
        }

        // A group missing from the project snapshot is treated as having no tag types, but missing
        // saved tag types are still returned below.
        if (!_getProjectSnapshot().TagTypesByGroup.TryGetValue(
                selectedGroup.Value,
                out var projectTagTypes))
        {
            projectTagTypes = Array.Empty<ProjectTagType>();
        }

        // Collapses the visible project tag types to distinct family and type name pairs, sorted
        // ordinally by family and then by type.
        var visibleProjectTagTypes = projectTagTypes
            .Where(type => IsProjectTagTypeVisibleForCurrentSource(type))
            .Select(type => new { type.FamilyName, type.TypeName })
            .Distinct()
            .OrderBy(tagType => tagType.FamilyName, StringComparer.Ordinal)
            .ThenBy(tagType => tagType.TypeName, StringComparer.Ordinal)
            .Select(tagType => new TagTypeOptionViewModel(tagType.FamilyName, tagType.TypeName, false))
            .ToArray();

        var missingSavedTagTypes = EnumerateMissingSavedTagTypes(projectTagTypes);

        // Missing saved tag types follow the sorted project types and are not included in the
        // sort.
        return visibleProjectTagTypes.Concat(missingSavedTagTypes).ToArray();
    }
}
