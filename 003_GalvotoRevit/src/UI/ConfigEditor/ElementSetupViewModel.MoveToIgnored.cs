/*
 * Moves element families and single types into the Ignored section of the tag-mapping
 * configuration, and keeps that section consistent with the instances' family selectors. Each edit
 * threads an immutable configuration through `with` expressions and IgnoredFamilyEdits, then hands
 * the result to CommitDraftEdit. A stored type list may hold "*" for a whole family.
 * ExpandStoredTypes swaps it for the project's type names before any set arithmetic, and merged
 * lists go through CollapseTypes before they are stored. MoveFamilyToIgnored does its work in a
 * Background dispatcher callback and holds IsMoving for that whole window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    /// <summary>
    /// Applies the picker's staged Ignored selection as one draft edit, after asking before it
    /// strips types that instances still map.
    /// </summary>
    public void FinishIgnoredPicker()
    {
        // The discard flag and the staged selections are read and reset before any early return,
        // so each picker session starts empty whatever happens below.
        var discard = _discardPendingIgnoredSelection;
        _discardPendingIgnoredSelection = false;
        // Snapshot before Clear, because the LINQ below runs lazily against this copy.
        var staged = _pendingIgnoredTypes.ToDictionary(pair => pair.Key, pair => pair.Value);
        _pendingIgnoredTypes.Clear();
        if (discard || _config is null)
        {
            return;
        }

        // Flattens the stored Ignored entries into (group, family) to type list; ToDictionary
        // throws if one family appears twice under the same group.
        var current = (_config.Ignored ?? [])
            .SelectMany(ignored =>
                ignored.ElementFamilies.Select(family =>
                    new KeyValuePair<(string GroupName, string FamilyName), IReadOnlyList<string>>(
                        (ignored.ElementGroup, family.ElementFamilyName), family.ElementFamilyTypeNames)))
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        // Folder is the list to store: the collapsed staged selection, or empty for a stored key
        // that was not staged. Loose holds the staged types that the expanded stored list lacked.
        // For example, stored ["A"] and staged ["A","B"] give Loose ["B"]. Keys whose Folder
        // matches the stored list exactly are dropped.
        var changes = staged.Keys.Union(current.Keys)
            .Select(key => (
                Key: key,
                Folder: staged.TryGetValue(key, out var selected)
                    ? CollapseTypes(key.GroupName, key.FamilyName, selected)
                    : Array.Empty<string>(),
                Loose: staged.TryGetValue(key, out var marked)
                    ? marked.Except(current.TryGetValue(key, out var stored) ? ExpandStoredTypes(key.GroupName, key.FamilyName, stored) : Array.Empty<string>()).ToArray()
                    : Array.Empty<string>()))
            .Where(change => !change.Folder.SequenceEqual(current.TryGetValue(change.Key, out var stored) ? stored : Array.Empty<string>(), StringComparer.Ordinal))
            .ToArray();
        if (changes.Length == 0)
        {
            return;
        }

        // Only newly ignored (Loose) types are checked; the group lookup may yield null, which is
        // passed to FindMappedInstance as it is.
        var conflicts = changes
            .SelectMany(change => change.Loose.Select(typeName => (change.Key, TypeName: typeName)))
            .Select(added => (added.Key.GroupName, added.Key.FamilyName, added.TypeName,
                Instance: FindMappedInstance(_config.Groups.FirstOrDefault(group => string.Equals(group.ElementGroup, added.Key.GroupName, StringComparison.Ordinal)), added.Key.FamilyName, added.TypeName)))
            .Where(added => added.Instance is not null)
            .ToArray();
        // Declining cancels every change, and the staged selection is already cleared.
        if (conflicts.Length > 0 && !Confirm("Ignore Mapped Types", "These types are mapped to an instance:",
                conflicts.Select(entry => $"{entry.FamilyName} · {entry.TypeName} ({InstanceDisplayName(entry.GroupName, entry.Instance!)})"),
                "Ignoring them removes them from those instances, with their tag bindings. Continue?"))
        {
            return;
        }

        // Each SetFamily returns a new configuration, so the result is carried through the loop.
        var config = _config;
        foreach (var change in changes)
        {
            config = IgnoredFamilyEdits.SetFamily(config, change.Key.GroupName, change.Key.FamilyName, change.Folder);
        }

        // Grouping by family prunes each family's selectors once, with all of its conflicting
        // types in one set.
        foreach (var group in conflicts.GroupBy(entry => (entry.GroupName, entry.FamilyName)))
        {
            config = RemoveTypesFromSelectors(config, group.Key.GroupName, group.Key.FamilyName,
                group.Select(entry => entry.TypeName).ToHashSet(StringComparer.Ordinal));
        }

        // Unclassified rows for the newly ignored types are removed before the commit.
        RemoveUnclassifiedRowsFor(changes.SelectMany(change => change.Loose.Select(typeName => (change.Key.GroupName, change.Key.FamilyName, typeName))));
        CommitDraftEdit(config);
    }

    private void MoveFamilyToIgnored(FamilyViewModel family)
    {
        // IsBusy blocks a second move of the same row while an earlier one is still writing back.
        if (family.IsBusy || SelectedInstance is null || _config is null)
        {
            return; // a move still writing back
        }

        // Ignoring a row removes its mapping - and with it any Physical tag bindings. Say so
        // before dragging the user's bindings away.
        var bindings = family.Selector.PhysicalTagBindings.Count;
        if (bindings > 0 &&
            MessageBox.Show($"Ignoring this row drops its {bindings} tag {(bindings == 1 ? "binding" : "bindings")}. " +
                "AutoTag will not tag these types and lets tags overlap them. Continue?",
                "Ignore Element Family", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Captured now because the selection can change before the deferred callback runs.
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        // Held for the whole busy window: rows that weight the same family later can still
        // be dropped between renders, and removing it twice would overwrite the first one's
        // types with its stale snapshot.
        family.IsMoving = true;
        // Background priority runs after rendering, so the busy state is drawn before the config
        // work starts; SafeCallback.Run wraps the work under this label.
        _ = Dispatcher.CurrentDispatcher.BeginInvoke(new Func<bool>(() => SafeCallback.Run(
            "ConfigEditor.ElementSetup.MoveFamilyToIgnored",
            () => MoveFamilyToIgnoredAfterBusyStateRenders(family, groupName, instanceName))),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Drops the selector at its captured index, then merges each named family's types into Ignored
    /// for the group.
    /// </summary>
    private void MoveFamilyToIgnoredAfterBusyStateRenders(FamilyViewModel family, string groupName, string instanceName)
    {
        try
        {
            if (_config is null)
            {
                return;
            }

            var config = RemoveSelectorFromSparseConfig(_config, groupName, instanceName, family.SelectorIndex);
            // Entries with blank family names are skipped, so no Ignored entry is keyed by an
            // empty name.
            foreach (var entry in family.Selector.ElementFamilies.Where(entry => !string.IsNullOrWhiteSpace(entry.ElementFamilyName)))
            {
                config = AddTypesToIgnored(config, groupName, entry.ElementFamilyName, entry.ElementFamilyTypeNames);
            }

            CommitDraftEdit(config);
        }
        finally
        {
            // Cleared in finally, so an early return or an exception does not leave the row
            // locked.
            family.IsMoving = false;
        }
    }

    private void MoveUnclassifiedElementToIgnored(UnclassifiedElementViewModel row)
    {
        if (_config is null)
        {
            return;
        }

        // Ignores just this one type; the row leaves the unclassified list before the commit.
        var config = AddTypesToIgnored(_config, row.GroupName, row.FamilyName, [row.TypeName]);

        RemoveUnclassifiedRow(row);
        CommitDraftEdit(config);
    }

    private TagMappingConfiguration AddTypesToIgnored(TagMappingConfiguration config, string groupName,
        string familyName, IReadOnlyList<string> typeNames)
    {
        // Expand "*" before merging or collapsing it. Otherwise a row that already holds "*"
        // collapses the union straight back to "*" even when it weights a subset of types.
        var stored = ExpandStoredTypes(groupName, familyName, IgnoredFamilyEdits.TypesOf(config, groupName, familyName));
        // An incoming "*" is expanded too, so stored ["A"] plus ["*"] with project types A, B, C
        // merges to A, B, C before collapsing.
        var typeNamesExpanded = ExpandStoredTypes(groupName, familyName, typeNames);
        var merged = stored.Union(typeNamesExpanded, StringComparer.Ordinal).ToArray();
        return IgnoredFamilyEdits.SetFamily(config, groupName, familyName, CollapseTypes(groupName, familyName, merged));
    }

    /// <summary>
    /// Returns true when there is nothing to warn about; otherwise returns the user's answer.
    /// </summary>
    private bool ConfirmTakingTypesFromIgnored(string groupName, IReadOnlyList<ElementFamilyTypes> families)
    {
        if (_config is null)
        {
            return true;
        }

        var overlaps = families
            .SelectMany(family => IgnoredOverlap(_config, groupName, family)
                .Select(typeName => $"{family.ElementFamilyName} · {(typeName == "*" ? "All types" : typeName)}"))
            .ToArray();
        return overlaps.Length == 0 || Confirm("Map Ignored Types", "These types are in Ignored:", overlaps,
            "Adding them here takes them out of Ignored, so AutoTag tags them and they block tags again. Continue?");
    }

    /// <summary>
    /// Subtracts the mapped types from Ignored; a family with nothing ignored is skipped, so
    /// SetFamily is never called for it.
    /// </summary>
    private TagMappingConfiguration RemoveTypesFromIgnored(TagMappingConfiguration config, string groupName,
        IReadOnlyList<ElementFamilyTypes> families)
    {
        foreach (var family in families)
        {
            var ignored = IgnoredFamilyEdits.TypesOf(config, groupName, family.ElementFamilyName);
            if (ignored.Count > 0)
            {
                config = IgnoredFamilyEdits.SetFamily(config, groupName, family.ElementFamilyName, SubtractTypes(groupName, family.ElementFamilyName, ignored, family.ElementFamilyTypeNames));
            }
        }

        return config;
    }

    /// <summary>
    /// Lists the ignored types that mapping this family would take out of Ignored. A "*" survives
    /// expansion only when the project has no types for the family.
    /// </summary>
    private IReadOnlyList<string> IgnoredOverlap(TagMappingConfiguration config, string groupName, ElementFamilyTypes family)
    {
        var ignored = ExpandStoredTypes(groupName, family.ElementFamilyName, IgnoredFamilyEdits.TypesOf(config, groupName, family.ElementFamilyName));
        if (ignored.Count == 0)
        {
            return [];
        }

        var weighted = ExpandStoredTypes(groupName, family.ElementFamilyName, family.ElementFamilyTypeNames);
        if (weighted.Contains("*"))
        {
            return ignored; // The whole family is weighted, so every ignored type is taken away.
        }

        // Ignored ["A","B"] with weighted ["B","C"] yields ["B"]; an ignored "*" yields the whole
        // weighted list.
        return ignored.Contains("*") ? weighted : weighted.Intersect(ignored, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Takes now-ignored types out of every selector of the group that lists the family.
    /// </summary>
    private TagMappingConfiguration RemoveTypesFromSelectors(TagMappingConfiguration config,
        string groupName, string familyName, HashSet<string> typeNames)
    {
        // Selectors left empty are dropped unless they were empty to begin with. Instances left
        // with no selectors are then dropped, and so is any group with no instances, including
        // groups other than this one.
        var groups = config.Groups
            .Select(group => string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                ? group with
                {
                    Instances = group.Instances
                        .Select(instance => instance with
                        {
                            ElementFamilySelectors = instance.ElementFamilySelectors
                                .Select(selector => (Original: selector, Pruned: RemoveTypesFromSelector(selector, groupName, familyName, typeNames)))
                                .Where(pair => pair.Pruned.ElementFamilies.Count > 0 || pair.Original.ElementFamilies.Count == 0)
                                .Select(pair => pair.Pruned)
                                .ToArray()
                        })
                        .Where(instance => instance.ElementFamilySelectors.Count > 0)
                        .ToArray()
                }
                : group)
            .Where(group => group.Instances.Count > 0)
            .ToArray();
        return config with { Groups = groups };
    }

    private ElementFamilySelector RemoveTypesFromSelector(ElementFamilySelector selector, string groupName,
        string familyName, HashSet<string> typeNames)
    {
        // Selectors that do not list the family are returned as the same instance.
        if (!selector.ElementFamilies.Any(entry => string.Equals(entry.ElementFamilyName, familyName, StringComparison.Ordinal)))
        {
            return selector;
        }

        // A family entry emptied by the subtraction is removed from the selector.
        return selector with
        {
            ElementFamilies = selector.ElementFamilies
                .Select(entry => string.Equals(entry.ElementFamilyName, familyName, StringComparison.Ordinal)
                    ? entry with { ElementFamilyTypeNames = SubtractTypes(groupName, familyName, entry.ElementFamilyTypeNames, typeNames) }
                    : entry)
                .Where(entry => entry.ElementFamilyTypeNames.Count > 0)
                .ToArray()
        };
    }

    private void ApplyIgnoredNotesToFamilyTypeOptions()
    {
        var groupName = GetSelectedConfigGroupName();
        // Ignored types are looked up once per distinct family name, against the selected group.
        var ignored = FamilyTypeOptions
            .Select(option => option.FamilyName)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(familyName => familyName,
                familyName => _config is null ? (IReadOnlyList<string>)[] : IgnoredFamilyEdits.TypesOf(_config, groupName, familyName),
                StringComparer.Ordinal);
        foreach (var option in FamilyTypeOptions)
        {
            var types = ignored[option.FamilyName];
            // The raw stored list is tested, so "*" marks every type of the family.
            option.Note = types.Contains("*") || types.Contains(option.TypeName) ? "Ignored" : string.Empty;
        }
    }

    /// <summary>
    /// With "*" present, the whole list becomes the project's type names, and explicit names stored
    /// beside it are dropped.
    /// </summary>
    private IReadOnlyList<string> ExpandStoredTypes(string groupName, string familyName, IReadOnlyList<string> stored)
    {
        if (!stored.Contains("*", StringComparer.Ordinal))
        {
            return stored;
        }

        var projectTypes = ProjectTypeOptions(groupName, familyName)
            .Select(option => option.TypeName)
            .ToArray();
        // With no project types, ["*"] is kept so the wildcard is not lost as an empty list.
        return projectTypes.Length == 0 ? ["*"] : projectTypes;
    }
}
