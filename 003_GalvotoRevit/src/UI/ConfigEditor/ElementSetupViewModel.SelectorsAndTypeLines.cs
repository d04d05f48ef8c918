/*
 * Edits one selected instance's family selectors in the sparse tag-mapping config, keeping each
 * config immutable and replacing it with a new copy built by with expressions and passed to
 * CommitDraftEdit. Most edits first turn on a busy flag, then queue the real work on the current
 * dispatcher at Background priority through RunDeferred, and clear the flag in a finally. Before
 * committing, _preferredSelectorIndex is set to the row that should be selected after the reload.
 * Group and instance names are captured when the edit starts, so a queued edit still targets the
 * row selected when the user acted.
 */
using System.Windows.Threading;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

// The members the other parts call that none of them defines: add / delete-all / clear commands,
// the family-type picker's commit, duplicate, and the small lookups and display helpers.
public sealed partial class ElementSetupViewModel
{
    /// <summary>
    /// When the add is not allowed, nothing is selected or no config is loaded, the call quietly
    /// does nothing.
    /// </summary>
    private void BeginAddFamilySelector()
    {
        if (!CanAddFamily || SelectedInstance is null || _config is null)
            return;

        // The names are captured now; the queued work uses these and not the selection at the time
        // it runs.
        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        IsAddingFamily = true;
        // Background priority lets "Adding..." render before the config is rebuilt.
        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            RunDeferred("AddFamily", () => AddFamilySelectorAfterBusyStateRenders(groupName, instanceName))),
            DispatcherPriority.Background);
    }

    private void AddFamilySelectorAfterBusyStateRenders(string groupName, string instanceName)
    {
        try
        {
            if (_config is null)
                return;

            // The new selector goes last, so it is the one selected and expanded after the reload.
            _preferredSelectorIndex = GetSelectedInstanceMapping()?.ElementFamilySelectors.Count ?? 0;
            CommitDraftEdit(AddSelectorToSparseConfig(_config, groupName, instanceName, CreateBlankElementFamilySelector()));
        }
        finally
        {
            // The busy flag is cleared even when the config is gone or the commit throws.
            IsAddingFamily = false;
        }
    }

    private void BeginDeleteAllFamilies()
    {
        if (!CanDeleteAllFamilies || SelectedInstance is null || _config is null)
            return;

        // The dialog lists every row's family-and-type text; declining leaves the config and flags
        // untouched.
        if (!Confirm("Delete Element Families", "These selectors will be deleted:",
                Families.Select(family => family.FamilyAndTypeDisplay), "Delete them all?"))
            return;

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        IsDeletingAllFamilies = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            RunDeferred("DeleteAllFamilies", () => DeleteAllFamiliesAfterBusyStateRenders(groupName, instanceName))),
            DispatcherPriority.Background);
    }

    private void DeleteAllFamiliesAfterBusyStateRenders(string groupName, string instanceName)
    {
        try
        {
            if (_config is null)
                return;

            // The whole instance entry is removed from the sparse config, not just its selector
            // list.
            CommitDraftEdit(RemoveInstanceFromSparseConfig(_config, groupName, instanceName));
        }
        finally
        {
            IsDeletingAllFamilies = false;
        }
    }

    /// <summary>The picker's Clear: the selected row keeps its tag bindings but lists no family.</summary>
    private void ClearSelectedFamilyType()
    {
        var family = SelectedFamily;
        if (family is null || SelectedInstance is null || _config?.Groups is null)
            return;

        // The pending picker ticks are cleared and announced before the commit, so the picker
        // shows no ticks to match the empty family list.
        _pendingPickerTypesByFamily.Clear();
        OnPendingFamilyTypeSelectionChanged();
        // An empty family list is committed for the selected row, which keeps the row's other
        // selector fields.
        CommitSelectorFamilies(family, GetSelectedConfigGroupName(), GetSelectedConfigInstanceName(), []);
    }

    private void DuplicateFamily(FamilyViewModel family)
    {
        // A row that is already busy is ignored, so repeated clicks cannot queue a second
        // duplicate.
        if (family.IsBusy || SelectedInstance is null || _config?.Groups is null)
            return;

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        // The copy sits right after the source row and is selected after the reload.
        _preferredSelectorIndex = family.SelectorIndex + 1;
        // The flag is set before queuing, so the row shows its duplicating state before the copy
        // is built.
        family.IsDuplicating = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            RunDeferred("DuplicateFamily", () => DuplicateFamilyAfterBusyStateRenders(family, groupName, instanceName))),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Writes the picker's ticks into the row's selector on OK. A family whose every concrete type
    /// is ticked keeps a saved "*"; types taken from Ignored are confirmed first.
    /// </summary>
    private void CommitPendingFamilyTypeSelection(FamilyViewModel family)
    {
        if (SelectedInstance is null || _config?.Groups is null)
            return;

        // Families with no ticks are dropped and the rest are sorted by name. For example, ticks
        // of {"B": [t1], "A": []} give only B.
        var families = _pendingPickerTypesByFamily
            .Where(pair => pair.Value.Count > 0)
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new ElementFamilyTypes(pair.Key, StoredPickerTypes(family, pair.Key, pair.Value)))
            .ToArray();
        // An unchanged pick commits nothing.
        if (SameFamilies(family.Selector.ElementFamilies, families))
            return;

        var groupName = GetSelectedConfigGroupName();
        // Declining the confirmation abandons the commit.
        if (!ConfirmTakingTypesFromIgnored(groupName, families))
            return;

        var instanceName = GetSelectedConfigInstanceName();
        // The pending summary shows the new families while the commit waits in the queue.
        family.PendingFamilyAndTypeDisplay = FormatFamilySummary(families.Select(entry => entry.ElementFamilyName));
        family.IsFamilyTypePending = true;
        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            RunDeferred("CommitFamilyTypes", () =>
            {
                try
                {
                    CommitSelectorFamilies(family, groupName, instanceName, families);
                }
                finally
                {
                    // The pending state is reset and editing ends whether or not the commit
                    // succeeds.
                    family.IsFamilyTypePending = false;
                    family.PendingFamilyAndTypeDisplay = null;
                    family.EndFamilyTypeEditing();
                }
            })),
            DispatcherPriority.Background);
    }

    private void CommitSelectorFamilies(
        FamilyViewModel family, string groupName, string instanceName, IReadOnlyList<ElementFamilyTypes> families)
    {
        if (_config?.Groups is null)
            return;

        // The edited row stays selected after the reload.
        _preferredSelectorIndex = family.SelectorIndex;
        // The picked types are first removed from the group's ignored list, and that result is
        // then rewritten. Other groups are kept by reference, and only the selector at the row's
        // index in the named instance gets the new families.
        var config = RemoveTypesFromIgnored(_config, groupName, families);
        CommitDraftEdit(config with
        {
            Groups = config.Groups.Select(group =>
                !string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                    ? group
                    : group with
                    {
                        Instances = UpdateSelectorInInstance(group.Instances, instanceName, family.SelectorIndex,
                            selector => selector with { ElementFamilies = families })
                    }).ToArray()
        });
    }

    private IReadOnlyList<string> StoredPickerTypes(FamilyViewModel family, string familyName, IReadOnlyCollection<string> ticked)
    {
        // A ticked "*" always stores as "*" alone.
        if (ticked.Contains("*"))
            return ["*"];

        // A saved "*" is kept only when every concrete type is still ticked. For example, with
        // types T1 and T2 and a saved "*", ticking both stores ["*"]; without a saved "*", it
        // stores ["T1", "T2"]. A family with no concrete types never keeps "*" this way.
        var savedAll = family.Selector.ElementFamilies.Any(entry =>
            string.Equals(entry.ElementFamilyName, familyName, StringComparison.Ordinal)
            && EnumerateSavedFamilyTypes(entry).Contains("*", StringComparer.Ordinal));
        var concreteTypes = EnumerateConcreteTypeNamesForFamily(familyName);
        return savedAll && concreteTypes.Count > 0 && concreteTypes.All(ticked.Contains)
            ? ["*"]
            : ticked.OrderBy(typeName => typeName, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The saved list is sorted by family name and compared pairwise with the picked list, which
    /// arrives already sorted by name with sorted type names or ["*"]. Checking counts first keeps
    /// Zip from hiding extra entries on either side.
    /// </summary>
    private static bool SameFamilies(IReadOnlyList<ElementFamilyTypes> saved, IReadOnlyList<ElementFamilyTypes> picked) =>
        saved.Count == picked.Count
        && saved.OrderBy(entry => entry.ElementFamilyName, StringComparer.Ordinal)
            .Zip(picked, (left, right) =>
                string.Equals(left.ElementFamilyName, right.ElementFamilyName, StringComparison.Ordinal)
                && EnumerateSavedFamilyTypes(left).OrderBy(typeName => typeName, StringComparer.Ordinal)
                    .SequenceEqual(right.ElementFamilyTypeNames, StringComparer.Ordinal))
            .All(same => same);

    /// <summary>
    /// Adds the selector to the instance, creating the group and instance entries the sparse config
    /// does not hold yet.
    /// </summary>
    private static TagMappingConfiguration AddSelectorToSparseConfig(
        TagMappingConfiguration config, string groupName, string instanceName, ElementFamilySelector selector)
    {
        // Null groups count as none, so the first add creates the group.
        var groups = config.Groups ?? Array.Empty<GroupMapping>();
        var groupMapping = groups.FirstOrDefault(group =>
            string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal));
        // A missing group is appended with one new instance that holds just this selector.
        if (groupMapping is null)
            return config with { Groups = [.. groups, new GroupMapping(groupName, [new InstanceMapping(instanceName, [selector])])] };

        // An existing instance gets the selector through AddSelectorToInstance; a missing one is
        // appended to the group with the selector alone.
        var instances = groupMapping.Instances.Any(instance =>
                string.Equals(instance.InstanceName, instanceName, StringComparison.Ordinal))
            ? AddSelectorToInstance(groupMapping.Instances, instanceName, selector)
            : [.. groupMapping.Instances, new InstanceMapping(instanceName, [selector])];
        return config with
        {
            Groups = groups.Select(group => ReferenceEquals(group, groupMapping) ? group with { Instances = instances } : group).ToArray()
        };
    }

    /// <summary>
    /// A blank family name is never missing. "*" is missing only when the project has no family of
    /// that name, and a concrete type only when the project lacks that exact family and type pair.
    /// </summary>
    private static bool IsMissingElementFamilyType(
        string familyName,
        string typeName,
        ISet<string> projectFamilyNames,
        ISet<(string FamilyName, string TypeName)> projectFamilyTypes) =>
        !string.IsNullOrWhiteSpace(familyName)
        && (typeName == "*"
            ? !projectFamilyNames.Contains(familyName)
            : !projectFamilyTypes.Contains((familyName, typeName)));

    private void UpdateFamilyTypeOptionCurrentFlags()
    {
        foreach (var family in FamilyTypeOptions.GroupBy(option => option.FamilyName, StringComparer.Ordinal))
        {
            var concreteTypes = EnumerateConcreteTypeNamesForFamily(family.Key);
            _pendingPickerTypesByFamily.TryGetValue(family.Key, out var ticked);
            // A family with no pending ticks counts as zero ticked, and only concrete type names
            // are counted, so a stray "*" tick does not add to the count.
            var tickedCount = concreteTypes.Count(typeName => ticked?.Contains(typeName) ?? false);
            // Tri-state like the ignored picker: none ticked gives false, all true, some null. A
            // family with no concrete rows follows its "*" tick.
            bool? allChecked = concreteTypes.Count == 0
                ? ticked?.Contains("*") ?? false
                : tickedCount == 0 ? false : tickedCount == concreteTypes.Count ? true : null;
            foreach (var option in family)
            {
                option.IsCurrent = IsCurrentFamilyTypeOption(option);
                option.IsFamilyAllChecked = allChecked;
            }
        }
    }

    /// <summary>
    /// The flag is written as true or null, never false, so unchecking removes the value instead of
    /// storing false. Only the binding whose Id matches the card changes.
    /// </summary>
    private static ElementFamilySelector UpdateCardAllowIncomplete(
        ElementFamilySelector selector, TagBindingCardViewModel card, bool allow) =>
        selector with
        {
            PhysicalTagBindings = selector.PhysicalTagBindings
                .Select(binding => string.Equals(binding.Id, card.BindingId, StringComparison.Ordinal)
                    ? binding with { AllowIncompleteTag = allow ? true : null }
                    : binding)
                .ToArray()
        };

    /// <summary>
    /// One card per saved binding, in the saved order the split and merge edits index into, then
    /// one unsaved card per content type no binding covers.
    /// </summary>
    private static IReadOnlyList<TagBindingCardViewModel> BuildTagBindingCards(
        FamilyViewModel family, IReadOnlyList<ContentTypeViewModel> sections)
    {
        var cards = new List<TagBindingCardViewModel>();
        // The placed set puts each content type on at most one card, so the first binding that
        // claims a type keeps it.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var editorCard in BuildEditorBindingCards(family.Selector))
        {
            var members = sections
                .Where(section => !placed.Contains(section.Name)
                    && editorCard.ContentTypes.Any(content => string.Equals(content.ContentType, section.Name, StringComparison.Ordinal)))
                .OrderBy(section => section.Order)
                .ToArray();
            // A binding whose content types are all placed already, or not among the sections,
            // gets no card.
            if (members.Length == 0)
                continue;

            cards.Add(NewCard(family, editorCard.BindingId, editorCard.AllowIncompleteTag, members));
            placed.UnionWith(members.Select(section => section.Name));
        }

        // Each content type that no binding covers gets its own unsaved card, with no binding Id
        // and incomplete tags not allowed.
        foreach (var section in sections.Where(section => !placed.Contains(section.Name)))
            cards.Add(NewCard(family, null, false, [section]));

        // Card indexes are numbered 0, 1, 2 and so on after both passes, so the unsaved cards
        // follow the binding cards.
        for (var index = 0; index < cards.Count; index++)
            cards[index].CardIndex = index;
        return cards;
    }

    private static TagBindingCardViewModel NewCard(
        FamilyViewModel family, string? bindingId, bool allowIncompleteTag, IReadOnlyList<ContentTypeViewModel> members)
    {
        var card = new TagBindingCardViewModel(family, bindingId) { AllowIncompleteTag = allowIncompleteTag };
        // Each member is attached to its card as well, so cards and content types point at each
        // other.
        card.ReplaceContentTypes(members);
        foreach (var member in members)
            member.AttachToCard(card);
        return card;
    }

    /// <summary>
    /// The row's type lines with the project's display names, for a row naming one family; null
    /// keeps the row's own lines.
    /// </summary>
    private static IReadOnlyList<string>? ResolveRowTypeLinesForDisplay(
        ElementGroup? group, IReadOnlyList<ElementFamilyTypes> familyTypes, IEnumerable<ElementFamilyTypeOptionViewModel> options) =>
        familyTypes.Count != 1 || EnumerateSavedFamilyTypes(familyTypes[0]) is not { Count: > 0 } storedTypes
            ? null
            : ResolveElementFamilyTypeLinesForDisplay(group, familyTypes[0].ElementFamilyName, storedTypes, options);

    /// <summary>
    /// Stored type names shown by the project's display names ("*" as "All"); null when the project
    /// lists no type of the family to resolve against.
    /// </summary>
    private static IReadOnlyList<string>? ResolveElementFamilyTypeLinesForDisplay(
        ElementGroup? group, string familyName, IReadOnlyList<string> storedTypes, IEnumerable<ElementFamilyTypeOptionViewModel> options)
    {
        if (group is null)
            return null;

        // Missing options are skipped, and when a type name occurs twice, the first option's
        // display name wins.
        var displayByType = options
            .Where(option => !option.IsMissing && string.Equals(option.FamilyName, familyName, StringComparison.Ordinal))
            .GroupBy(option => option.TypeName, StringComparer.Ordinal)
            .ToDictionary(types => types.Key, types => types.First().DisplayName, StringComparer.Ordinal);
        if (displayByType.Count == 0)
            return null;

        // Unknown names pass through unchanged. For example, stored ["*", "T9"], where T9 is not
        // in the options, shows as ["All", "T9"].
        return storedTypes
            .Select(typeName => typeName == "*" ? "All" : displayByType.TryGetValue(typeName, out var display) ? display : typeName)
            .ToArray();
    }

    /// <summary>
    /// The chosen names in the project's order for the family, then any the project does not list,
    /// ordinally; duplicates collapse.
    /// </summary>
    private static IReadOnlyList<string> ResolveStoredTypeNames(
        ElementGroup? group, string familyName, IReadOnlyCollection<string> types, IReadOnlyList<ElementFamilyTypeOptionViewModel> projectOptions)
    {
        // Blank names are dropped and the set merges duplicates.
        var chosen = types.Where(typeName => !string.IsNullOrWhiteSpace(typeName)).ToHashSet(StringComparer.Ordinal);
        // Without a group, no name counts as known, so every name is sorted ordinally.
        var known = group is null
            ? []
            : projectOptions
                .Where(option => string.Equals(option.FamilyName, familyName, StringComparison.Ordinal) && chosen.Contains(option.TypeName))
                .Select(option => option.TypeName)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        // For example, chosen {Z, A, M} where the project lists M then Z gives [M, Z, A].
        return [.. known, .. chosen.Except(known, StringComparer.Ordinal).OrderBy(typeName => typeName, StringComparer.Ordinal)];
    }

    /// <summary>Position of the group in the sidebar order; unknown groups sort last.</summary>
    private static int Ordinal(IReadOnlyList<string> order, string name)
    {
        // This is a linear scan that returns the first match.
        for (var index = 0; index < order.Count; index++)
        {
            if (string.Equals(order[index], name, StringComparison.Ordinal))
                return index;
        }

        // int.MaxValue sorts unknown names after every known one; two unknown names tie.
        return int.MaxValue;
    }

    /// <summary>
    /// Each ignored family becomes one row that carries its group, display name, type lines and
    /// DeleteIgnoredFamily as its delete action.
    /// </summary>
    private IEnumerable<IgnoredFamilyRowViewModel> ToRows(IgnoredFamilies ignored) =>
        ignored.ElementFamilies.Select(family => new IgnoredFamilyRowViewModel(
            ignored.ElementGroup,
            GroupDisplayName(ignored.ElementGroup),
            family.ElementFamilyName,
            IgnoredTypeLines(ignored.ElementGroup, family),
            DeleteIgnoredFamily));
}
