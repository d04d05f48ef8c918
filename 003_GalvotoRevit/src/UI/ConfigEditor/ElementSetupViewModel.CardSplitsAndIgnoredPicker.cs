/*
 * Handles two areas of the element setup editor: drag-and-drop edits that merge or split content
 * types between tag binding cards of the selected instance, and the Ignored section with its
 * family-type picker. Card edits rebuild the config with `with` expressions, replacing only the
 * matching group, and commit it through CommitDraftEdit. The picker stages ticked types in
 * _pendingIgnoredTypes, keyed by group and family. It keeps ticked types visible through
 * _ignoredPickerKeptTypes and re-filters a grouped collection view. PrepareIgnoredPicker seeds the
 * staging from the config and resets the flag that DiscardIgnoredPicker sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    /// <summary>
    /// Returns early when nothing is selected, so no change notification is raised for an unchanged
    /// value.
    /// </summary>
    private void ClearSelectedFamily()
    {
        if (_selectedFamily is null)
        {
            return;
        }

        _selectedFamily = null;
        OnPropertyChanged(nameof(SelectedFamily));
    }

    /// <summary>
    /// Unmarks both the instance and its parent group before dropping the reference. It then
    /// notifies every property derived from the selection so bindings re-read them.
    /// </summary>
    private void ClearSelectedInstance()
    {
        if (_selectedInstance is null)
        {
            return;
        }

        _selectedInstance.IsSelected = false;
        _selectedInstance.ParentGroup.IsSelected = false;
        _selectedInstance = null;
        OnPropertyChanged(nameof(SelectedInstance));
        OnPropertyChanged(nameof(IsInstanceSelected));
        OnPropertyChanged(nameof(ShowInstanceSelectionPrompt));
        OnPropertyChanged(nameof(HeaderText));
    }

    /// <summary>
    /// CanClearSelectedTagType is notified too because its value depends on the selected content
    /// type.
    /// </summary>
    private void ClearSelectedContentType()
    {
        if (_selectedContentType is null)
        {
            return;
        }

        _selectedContentType = null;
        OnPropertyChanged(nameof(SelectedContentType));
        OnPropertyChanged(nameof(CanClearSelectedTagType));
    }

    private void ClearSelectedTagTypeOption()
    {
        if (_selectedTagTypeOption is null)
        {
            return;
        }

        _selectedTagTypeOption = null;
        OnPropertyChanged(nameof(SelectedTagTypeOption));
    }

    /// <summary>
    /// Returns false without editing when no instance is selected, the config has no groups, the
    /// two items belong to different families, or the content type already sits in the target card.
    /// Otherwise it rewrites only the group whose ElementGroup matches ordinally. Within the
    /// selected instance it changes the selector at the family's SelectorIndex. A true result means
    /// an edit was committed, not that the static merge changed anything.
    /// </summary>
    public bool MergeContentTypeIntoCard(ContentTypeViewModel draggedContentType, TagBindingCardViewModel targetCard)
    {
        Guard.ThrowIfNull(draggedContentType);
        Guard.ThrowIfNull(targetCard);

        if (SelectedInstance is null || _config?.Groups is null)
        {
            return false;
        }

        if (!ReferenceEquals(draggedContentType.ParentFamily, targetCard.ParentFamily) ||
            ReferenceEquals(draggedContentType.ParentCard, targetCard))
        {
            return false;
        }

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = draggedContentType.ParentFamily.SelectorIndex;
        _preferredSelectorIndex = selectorIndex;

        var groups = _config.Groups
            .Select(group => string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                ? group with
                {
                    Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex,
                        selector => MergeContentTypeIntoCard(selector, draggedContentType, targetCard))
                }
                : group)
            .ToArray();
        CommitDraftEdit(_config with { Groups = groups });
        return true;
    }

    /// <summary>
    /// Same flow as the merge, but the static overload below receives the drop position instead of
    /// a target card.
    /// </summary>
    public bool SplitContentTypeIntoStandaloneCard(ContentTypeViewModel draggedContentType, int insertIndex)
    {
        Guard.ThrowIfNull(draggedContentType);

        if (SelectedInstance is null || _config?.Groups is null)
        {
            return false;
        }

        // Splitting the only content type of a card would just recreate that card. A null
        // ParentCard yields null rather than 1, so it passes this check and the static overload
        // decides.
        if (draggedContentType.ParentCard?.ContentTypes.Count == 1)
        {
            return false;
        }

        var groupName = GetSelectedConfigGroupName();
        var instanceName = GetSelectedConfigInstanceName();
        var selectorIndex = draggedContentType.ParentFamily.SelectorIndex;
        _preferredSelectorIndex = selectorIndex;

        var groups = _config.Groups
            .Select(group => string.Equals(group.ElementGroup, groupName, StringComparison.Ordinal)
                ? group with
                {
                    Instances = UpdateSelectorInInstance(group.Instances, instanceName, selectorIndex,
                        selector => SplitContentTypeIntoStandaloneCard(selector, draggedContentType, insertIndex))
                }
                : group)
            .ToArray();
        CommitDraftEdit(_config with { Groups = groups });
        return true;
    }

    /// <summary>
    /// Works on the editor card list built from the selector. The selector is returned unchanged
    /// when the source card cannot be found or holds one content type or fewer. The moved card gets
    /// a new physical binding id and copies the source card's tag family, tag type and enabled
    /// state. The list is then serialized back into a selector.
    /// </summary>
    private static ElementFamilySelector SplitContentTypeIntoStandaloneCard(ElementFamilySelector selector, ContentTypeViewModel draggedContentType, int insertIndex)
    {
        var cards = BuildEditorBindingCards(selector).ToList();
        var sourceCardIndex = FindCardIndex(cards, draggedContentType.ParentCard?.BindingId, draggedContentType.Name);
        if (sourceCardIndex < 0)
        {
            return selector;
        }

        var sourceCard = cards[sourceCardIndex];
        if (sourceCard.ContentTypes.Count <= 1)
        {
            return selector;
        }

        // Content types are matched by exact ordinal name, the same comparison used to build the
        // remaining list below.
        var movedContent = sourceCard.ContentTypes.First(content => string.Equals(content.ContentType, draggedContentType.Name, StringComparison.Ordinal));
        var remainingContent = sourceCard.ContentTypes.Where(content => !string.Equals(content.ContentType, movedContent.ContentType, StringComparison.Ordinal)).ToArray();
        cards[sourceCardIndex] = sourceCard with { ContentTypes = remainingContent };

        var movedCard = new EditorBindingCard(
            CreatePhysicalBindingId(selector, movedContent.ContentType),
            sourceCard.TagFamilyName,
            sourceCard.TagFamilyTypeName,
            sourceCard.IsEnabled,
            [movedContent]);
        // Clamped to 0..cards.Count. The source card keeps its other content types and stays in
        // the list, so no shift is needed. With 3 cards and insertIndex 5, this gives 3 (last).
        var adjustedInsertIndex = Math.Max(0, Math.Min(insertIndex, cards.Count));

        // insertIndex counts positions in the card list as it stands after the source card lost
        // the moved content.
        cards.Insert(adjustedInsertIndex, movedCard);
        return SerializeEditorBindingCards(selector, cards);
    }

    // -- Ignored rules ----------------------------------------------------------
    //
    // The Ignored section is a permanent sibling of the catalog groups in the same list
    // (Groups + SelectedInstance + Families + ContentTypes) — SelectIgnored() puts the shared
    // middle/right columns into Ignored mode and ClearIgnoredSelection() restores catalog mode.

    public ICollectionView IgnoredPickerOptionsView { get; private set; } = null!;
    /// <summary>
    /// Assigned in InitializeIgnored, so it stays null until that runs.
    /// </summary>
    public ICommand SelectIgnoredCommand { get; private set; } = null!;

    /// <summary>
    /// Dependent notifications fire only when the value actually changes, because SetProperty
    /// returns false otherwise.
    /// </summary>
    public bool IsIgnoredSelected
    {
        get => _isIgnoredSelected;
        private set
        {
            if (!SetProperty(ref _isIgnoredSelected, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ShowInstanceSelectionPrompt));
            OnPropertyChanged(nameof(HeaderText));
        }
    }
    /// <summary>
    /// The count is taken from the built rows, for example 2 rows give "Ignored (2)".
    /// </summary>
    public string IgnoredLabel => IgnoredFamilies.Count == 0 ? "Ignored" : $"Ignored ({IgnoredFamilies.Count})";
    public bool ShowIgnoredEmptyState => IgnoredFamilies.Count == 0;

    // Filtered live; refreshes are debounced against this picker's own token.
    public string IgnoredSearchText
    {
        get => _ignoredSearchText;
        set
        {
            if (!SetProperty(ref _ignoredSearchText, value))
            {
                return;
            }

            // Each change cancels and replaces the previous token source, so a pending refresh
            // from an earlier keystroke is abandoned in favour of the latest text.
            _ignoredSearchDebounceCts?.Cancel();
            _ignoredSearchDebounceCts?.Dispose();
            _ignoredSearchDebounceCts = new CancellationTokenSource();
            SafeCallback.FireAndForget("ConfigEditor.ElementSetup.RefreshIgnoredSearch",
                () => DebouncedRefreshAsync(_ignoredSearchDebounceCts, RefreshIgnoredPickerView));
        }
    }
    /// <summary>
    /// Reads the view after filtering, so it is only accurate once the view has been refreshed;
    /// RefreshIgnoredPickerView raises it after Refresh.
    /// </summary>
    public bool ShowIgnoredPickerEmptyState => IgnoredPickerOptionsView.IsEmpty;

    /// <summary>
    /// Counts options hidden by the in-view rule alone, ignoring the search text. It is 0 whenever
    /// ShowOnlyInViewTypes is off.
    /// </summary>
    public int IgnoredOutOfViewHiddenCount => ShowOnlyInViewTypes
        ? IgnoredPickerOptions.Count(option => !IsIgnoredOptionInView(option))
        : 0;

    public string IgnoredShowOnlyInViewLabel => OnlyInViewLabel(IgnoredOutOfViewHiddenCount);

    /// <summary>
    /// Picks the message in order: no options at all; no search text, so the in-view rule emptied
    /// the list; some out-of-view option matches the search; otherwise nothing matches the search.
    /// </summary>
    public string IgnoredPickerEmptyText => IgnoredPickerOptions.Count == 0
        ? "No element families found. Load or create matching Revit families, then refresh."
        : string.IsNullOrWhiteSpace(IgnoredSearchText)
            ? NoTypesInViewText
            : IgnoredPickerOptions.Any(option => !IsIgnoredOptionInView(option)
                && MatchesSearch(option.SearchText, IgnoredSearchText))
                ? NoSearchMatchInViewText
                : "No element families match this search.";

    /// <summary>
    /// Groups the default view of IgnoredPickerOptions by PickerGroupKey and filters it by search
    /// text and in-view state.
    /// </summary>
    private void InitializeIgnored()
    {
        IgnoredPickerOptionsView = CollectionViewSource.GetDefaultView(IgnoredPickerOptions);
        IgnoredPickerOptionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ElementFamilyTypeOptionViewModel.PickerGroupKey)));
        IgnoredPickerOptionsView.Filter = FilterIgnoredPickerOption;
        SelectIgnoredCommand = new DelegateCommand(SelectIgnored);
    }

    /// <summary>
    /// isMatch starts false, so the item is hidden if the delegate never reaches its assignment.
    /// </summary>
    private bool FilterIgnoredPickerOption(object item)
    {
        var isMatch = false;
        SafeCallback.Run("ConfigEditor.ElementSetup.FilterIgnoredOptions", () =>
        {
            isMatch = item is ElementFamilyTypeOptionViewModel option
                && MatchesSearch(option.SearchText, IgnoredSearchText)
                && IsIgnoredOptionInView(option);
        });
        return isMatch;
    }

    // A ticked type stays listed even when it has no placed elements in this view.
    private bool IsIgnoredOptionInView(ElementFamilyTypeOptionViewModel option)
        => !ShowOnlyInViewTypes
            || option.PlacedElementCount > 0
            || (option.GroupName is { } groupName
                && _ignoredPickerKeptTypes.Contains((groupName, option.FamilyName, option.TypeName)));

    /// <summary>
    /// Only adds, never removes. A type that was ticked and then unticked stays listed until
    /// PrepareIgnoredPicker clears the set.
    /// </summary>
    private void KeepTickedIgnoredTypesListed()
    {
        foreach (var ((groupName, familyName), types) in _pendingIgnoredTypes)
        {
            foreach (var type in types)
            {
                _ignoredPickerKeptTypes.Add((groupName, familyName, type));
            }
        }
    }

    /// <summary>
    /// A blank search matches everything. Fuzzy matching applies only to searches of 3 or more
    /// characters, so "ab" must appear as a case-insensitive substring.
    /// </summary>
    private static bool MatchesSearch(string text, string search)
        => string.IsNullOrWhiteSpace(search) ||
           text.Contains(search, StringComparison.OrdinalIgnoreCase) ||
           (search.Length >= 3 && FuzzyMatch.ContainsFuzzy(text, search));

    /// <summary>
    /// Does nothing if already in Ignored mode. Otherwise it clears the instance and unclassified
    /// selections, empties the family and content type columns and drops their selections, then
    /// sets the flag.
    /// </summary>
    public void SelectIgnored()
    {
        if (IsIgnoredSelected)
        {
            return;
        }

        ClearSelectedInstance();
        ClearUnclassifiedSelection();
        Families.Clear();
        ContentTypes.Clear();
        ClearSelectedFamily();
        ClearSelectedContentType();
        ClearSelectedTagTypeOption();
        IsIgnoredSelected = true;
    }

    private void ClearIgnoredSelection()
    {
        IsIgnoredSelected = false;
    }

    /// <summary>
    /// Rebuilds all rows from the config, ordering entries by their group's position in Groups;
    /// OrderBy is stable, so entries of the same group keep their config order.
    /// </summary>
    private void RefreshIgnoredRows()
    {
        IgnoredFamilies.Clear();
        var groupOrder = Groups.Select(group => group.Name).ToList();
        foreach (var row in (_config?.Ignored ?? Array.Empty<IgnoredFamilies>())
            .OrderBy(entry => Ordinal(groupOrder, entry.ElementGroup))
            .SelectMany(ToRows))
        {
            IgnoredFamilies.Add(row);
        }

        OnPropertyChanged(nameof(IgnoredLabel));
        OnPropertyChanged(nameof(ShowIgnoredEmptyState));
    }

    /// <summary>
    /// A stored "*" means every type and is shown as a single line. Otherwise the stored names are
    /// resolved against the project's type options, and the stored names are used unchanged when
    /// resolution returns null.
    /// </summary>
    private IReadOnlyList<string> IgnoredTypeLines(string groupName, ElementFamilyTypes family)
    {
        var storedTypes = family.ElementFamilyTypeNames;
        if (storedTypes.Contains("*", StringComparer.Ordinal))
        {
            return new[] { "All types" };
        }

        var options = ProjectTypeOptions(groupName, family.ElementFamilyName);
        return ResolveElementFamilyTypeLinesForDisplay(
            ParseGroup(groupName),
            family.ElementFamilyName,
            storedTypes,
            options) ?? storedTypes;
    }

    /// <summary>
    /// Removal is expressed as setting the family's type list to empty; nothing happens without a
    /// loaded config.
    /// </summary>
    private void DeleteIgnoredFamily(IgnoredFamilyRowViewModel row)
    {
        if (_config is null)
        {
            return;
        }

        CommitDraftEdit(IgnoredFamilyEdits.SetFamily(_config, row.GroupName, row.FamilyName, Array.Empty<string>()));
    }

    /// <summary>
    /// Resets the picker from scratch: clears the discard flag and search text, and rebuilds
    /// options from every group. It seeds staging from the config's ignored entries, skipping
    /// families whose expanded type set is empty, and clears the kept set before refreshing.
    /// </summary>
    public void PrepareIgnoredPicker()
    {
        _discardPendingIgnoredSelection = false;
        // If the text was not already empty this also schedules a debounced refresh; the direct
        // refresh at the end covers the case where it was.
        IgnoredSearchText = string.Empty;
        IgnoredPickerOptions.Clear();
        foreach (var group in Groups)
        {
            foreach (var option in EnumerateIgnoredPickerOptions(group))
            {
                IgnoredPickerOptions.Add(option);
            }
        }

        _pendingIgnoredTypes.Clear();
        _ignoredPickerKeptTypes.Clear();
        foreach (var ignored in _config?.Ignored ?? Array.Empty<IgnoredFamilies>())
        {
            foreach (var family in ignored.ElementFamilies)
            {
                var types = new HashSet<string>(
                    ExpandStoredTypes(ignored.ElementGroup, family.ElementFamilyName, family.ElementFamilyTypeNames),
                    StringComparer.Ordinal);
                if (types.Count > 0)
                {
                    _pendingIgnoredTypes[(ignored.ElementGroup, family.ElementFamilyName)] = types;
                }
            }
        }

        RefreshIgnoredPickerView();
    }

    /// <summary>
    /// Yields nothing when the group name does not parse or the project snapshot has no types for
    /// that group. Families are ordered by total placed count, highest first, then by name
    /// ordinally, and each type becomes one option.
    /// </summary>
    private IEnumerable<ElementFamilyTypeOptionViewModel> EnumerateIgnoredPickerOptions(GroupNode group)
    {
        if (ParseGroup(group.Name) is not { } elementGroup
            || !_getProjectSnapshot().ElementTypesByGroup.TryGetValue(elementGroup, out var projectTypes))
        {
            return Array.Empty<ElementFamilyTypeOptionViewModel>();
        }

        var groupMapping = _config?.Groups.FirstOrDefault(mapping => string.Equals(mapping.ElementGroup, group.Name, StringComparison.Ordinal));
        return projectTypes
            .GroupBy(type => type.FamilyName, StringComparer.Ordinal)
            .Select(family =>
            {
                var types = SummarizeFamilyTypes(family);
                return (FamilyName: family.Key, Types: types, PlacedCount: types.Sum(type => type.PlacedCount));
            })
            .OrderByDescending(family => family.PlacedCount)
            .ThenBy(family => family.FamilyName, StringComparer.Ordinal)
            .SelectMany(family => family.Types.Select(type =>
            {
                var option = new ElementFamilyTypeOptionViewModel(
                    family.FamilyName,
                    type.TypeName,
                    type.DisplayTypeName,
                    type.PlacedCount,
                    family.PlacedCount,
                    false,
                    group.Name,
                    group.DisplayName);
                // The note tells the user the type is already mapped to a catalog instance, and is
                // empty otherwise.
                var mappedInstance = FindMappedInstance(groupMapping, family.FamilyName, type.TypeName);
                option.Note = mappedInstance is not null
                    ? "In " + CatalogDisplayNames.ForInstance(elementGroup, mappedInstance)
                    : string.Empty;
                return option;
            }));
    }

    /// <summary>
    /// Options without a group name are ignored. The type's membership in the family's staging set
    /// is flipped: removed if present, added if not.
    /// </summary>
    public void ToggleIgnoredOption(ElementFamilyTypeOptionViewModel option)
    {
        if (option.GroupName is not { } groupName)
        {
            return;
        }

        var key = (groupName, option.FamilyName);
        if (!_pendingIgnoredTypes.TryGetValue(key, out var types))
        {
            _pendingIgnoredTypes[key] = types = new HashSet<string>(StringComparer.Ordinal);
        }

        if (!types.Remove(option.TypeName))
        {
            types.Add(option.TypeName);
        }

        // Empty sets are dropped so the dictionary only holds families with at least one staged
        // type.
        if (types.Count == 0)
        {
            _pendingIgnoredTypes.Remove(key);
        }

        KeepTickedIgnoredTypesListed();
        // Only the toggled family's options are updated, since its tri-state flag is the only one
        // that can change.
        UpdateIgnoredOptionFlags(FamilyOptionsOf(option));
    }

    private IReadOnlyList<ElementFamilyTypeOptionViewModel> FamilyOptionsOf(ElementFamilyTypeOptionViewModel option)
        => IgnoredPickerOptions
            .Where(candidate => string.Equals(candidate.GroupName, option.GroupName, StringComparison.Ordinal)
                && string.Equals(candidate.FamilyName, option.FamilyName, StringComparison.Ordinal))
            .ToArray();

    /// <summary>
    /// The family checkbox state is counted over in-view options only. For example, with 3 in view
    /// and 2 staged it is null (mixed), with 0 it is false, and with all 3 it is true. IsCurrent is
    /// set on every option, including hidden ones.
    /// </summary>
    private void UpdateIgnoredOptionFlags(IEnumerable<ElementFamilyTypeOptionViewModel> options)
    {
        foreach (var family in options.GroupBy(option => (option.GroupName, option.FamilyName)))
        {
            // staged stays null for a family with nothing staged, and the null checks below treat
            // that as unticked.
            _pendingIgnoredTypes.TryGetValue(family.Key, out var staged);
            var inView = family.Where(IsIgnoredOptionInView).ToArray();
            var stagedCount = inView.Count(option => staged?.Contains(option.TypeName) ?? false);
            bool? allChecked = stagedCount == 0 ? false : stagedCount == inView.Length ? true : null;
            foreach (var option in family)
            {
                option.IsCurrent = staged?.Contains(option.TypeName) ?? false;
                option.IsFamilyAllChecked = allChecked;
            }
        }
    }

    /// <summary>
    /// Ticked types are marked as kept before the view refreshes, so the filter keeps them. The
    /// derived empty-state and count properties are notified after Refresh, so they read the
    /// filtered result.
    /// </summary>
    private void RefreshIgnoredPickerView()
    {
        KeepTickedIgnoredTypesListed();
        UpdateIgnoredOptionFlags(IgnoredPickerOptions);
        IgnoredPickerOptionsView.Refresh();
        OnPropertyChanged(nameof(ShowIgnoredPickerEmptyState));
        OnPropertyChanged(nameof(IgnoredPickerEmptyText));
        OnPropertyChanged(nameof(IgnoredOutOfViewHiddenCount));
        OnPropertyChanged(nameof(IgnoredShowOnlyInViewLabel));
    }

    /// <summary>
    /// Only sets the flag; staged types and options are left as they are until PrepareIgnoredPicker
    /// resets the flag and reseeds them.
    /// </summary>
    public void DiscardIgnoredPicker()
    {
        _discardPendingIgnoredSelection = true;
    }
}
