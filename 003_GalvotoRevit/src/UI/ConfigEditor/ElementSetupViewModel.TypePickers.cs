/*
 * Drives the element setup page: the placement-style radio pair, the sidebar search and tree
 * selection, the add and delete-all family commands, and the two pickers for element family types
 * and tag types. A placement change is written to the draft configuration and then pushed to every
 * family panel. The family-type picker keeps checkbox ticks in a pending set per family. That set
 * is seeded from the saved selector in PrepareFamilyTypePicker and committed only in
 * FinishFamilyTypePicker, unless DiscardFamilyTypePicker ran first, so each Prepare call must be
 * paired with its Finish call. Each search box refreshes its view through a debounce that replaces
 * its cancellation token source on every change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.UI.ConfigEditor.Previews;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed partial class ElementSetupViewModel : ObservableObject
{
    /// <summary>
    /// Together with IsEmzPlacementSelected this works as a radio pair. The getter derives from
    /// IsEmzPlacement, and setting false does nothing, because the other button's true assignment
    /// makes the change.
    /// </summary>
    public bool IsStandardPlacementSelected
    {
        get => !IsEmzPlacement;
        set
        {
            if (value) SetPlacementStyle(PlacementStyle.Standard);
        }
    }

    public bool IsEmzPlacementSelected
    {
        get => IsEmzPlacement;
        set
        {
            if (value) SetPlacementStyle(PlacementStyle.Emz);
        }
    }

    /// <summary>
    /// Returns early when no config is loaded or when the stored style already parses to the
    /// requested one. A stored value that does not parse is overwritten.
    /// </summary>
    private void SetPlacementStyle(PlacementStyle style)
    {
        if (_config is null
            || (PlacementStylePolicy.TryParse(_config.PlacementStyle, out var currentStyle)
                && currentStyle == style))
        {
            return;
        }

        // The record `with` expression makes a copy holding the JSON form of the style, and that
        // copy is committed as a draft edit before the change notifications are raised.
        var updated = _config with { PlacementStyle = PlacementStylePolicy.ToJson(style) };
        CommitDraftEdit(updated);
        RaisePlacementStyleChanged();
    }

    /// <summary>Notify the placement property and tell every family panel about it, so its preset picker
    /// populates or retires without rebuilding the sidebar tree.</summary>
    private void RaisePlacementStyleChanged()
    {
        OnPropertyChanged(nameof(IsEmzPlacement));
        OnPropertyChanged(nameof(IsStandardPlacementSelected));
        OnPropertyChanged(nameof(IsEmzPlacementSelected));
        // The flag is read once, so every family panel receives the same value.
        var preset = IsEmzPlacement;
        foreach (var family in Families)
            family.IsEmzPreset = preset;
    }

    /// <summary>
    /// The prompt shows only when no instance, no unclassified group and not the ignored node is
    /// selected.
    /// </summary>
    public bool ShowInstanceSelectionPrompt => !IsInstanceSelected && !IsUnclassifiedSelected && !IsIgnoredSelected;

    /// <summary>
    /// A selected instance takes precedence, giving for example "Walls · North", then an
    /// unclassified group ("Walls · Unclassified"), then "Ignored", otherwise an empty string.
    /// </summary>
    public string HeaderText => SelectedInstance is null
        ? _selectedUnclassifiedGroup is not null
            ? $"{_selectedUnclassifiedGroup.DisplayName} · Unclassified"
            : IsIgnoredSelected ? "Ignored" : string.Empty
        : $"{SelectedInstance.ParentGroup.DisplayName} · {SelectedInstance.DisplayName}";


    public string SidebarSearchText
    {
        get => _sidebarSearchText;
        set
        {
            // A search runs only when the text actually changes, so assigning the same query again
            // does not reselect anything.
            if (SetProperty(ref _sidebarSearchText, value))
                SelectFirstSearchMatch(value);
        }
    }

    public void ResetTreePosition()
    {
        // Returning to this page is intentionally a clean navigation state:
        // no stale detail selection, no collapsed-after-search tree, and no
        // old query that immediately reselects the same instance.
        ClearSelectedInstance();
        ClearUnclassifiedSelection();
        foreach (var group in Groups) group.IsExpanded = false;
        // The backing field is set directly and the notification raised by hand, so clearing the
        // query here bypasses the setter's search.
        _sidebarSearchText = string.Empty;
        OnPropertyChanged(nameof(SidebarSearchText));
    }

    /// <summary>
    /// Tries four tiers in order and stops at the first hit: an exact instance match on DisplayName
    /// or Name, a substring instance match, an exact group match, then a substring group match.
    /// Every comparison ignores case and uses the trimmed query, so " beam " matches an instance
    /// named "Beam" before any "Beam-2" partial match. Returns true only when an instance was
    /// selected.
    /// </summary>
    public bool SelectFirstSearchMatch(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return false;
        var trimmedQuery = query.Trim();
        var exactInstance = Groups.SelectMany(group => group.Instances)
            .FirstOrDefault(instance =>
                string.Equals(instance.DisplayName, trimmedQuery, StringComparison.OrdinalIgnoreCase)
                || string.Equals(instance.Name, trimmedQuery, StringComparison.OrdinalIgnoreCase));
        if (exactInstance is not null)
        {
            SelectedInstance = exactInstance;
            return true;
        }
        var partialInstance = Groups.SelectMany(group => group.Instances)
            .FirstOrDefault(instance =>
                instance.DisplayName.Contains(trimmedQuery, StringComparison.OrdinalIgnoreCase)
                || instance.Name.Contains(trimmedQuery, StringComparison.OrdinalIgnoreCase));
        if (partialInstance is not null)
        {
            SelectedInstance = partialInstance;
            return true;
        }
        var exactGroup = Groups.FirstOrDefault(group =>
            string.Equals(group.DisplayName, trimmedQuery, StringComparison.OrdinalIgnoreCase)
            || string.Equals(group.Name, trimmedQuery, StringComparison.OrdinalIgnoreCase));
        if (exactGroup is not null) return SelectFirstInstance(exactGroup);
        var partialGroup = Groups.FirstOrDefault(group =>
            group.DisplayName.Contains(trimmedQuery, StringComparison.OrdinalIgnoreCase)
            || group.Name.Contains(trimmedQuery, StringComparison.OrdinalIgnoreCase));
        // A matching group with no instances yields false, but SelectFirstInstance has still
        // expanded it.
        return partialGroup is not null && SelectFirstInstance(partialGroup);
    }

    private bool SelectFirstInstance(GroupNode group)
    {
        // The group is expanded before the empty check, so even an empty match becomes visible.
        group.IsExpanded = true;
        var firstInstance = group.Instances.FirstOrDefault();
        if (firstInstance is null) return false;
        SelectedInstance = firstInstance;
        return true;
    }

    /// <summary>
    /// Reloads the group tree from the live project, reselecting the current instance,
    /// and republishes the draft report.
    /// </summary>
    public void RefreshProjectSnapshot()
    {
        // Only names are captured, so LoadGroups can find the instance again in the reloaded tree.
        var groupName = SelectedInstance?.ParentGroup.Name;
        var instanceName = SelectedInstance?.Name;
        LoadGroups(groupName, instanceName);
        // The draft report is published after the tree reload.
        _publishDraftReport();
    }

    public ICommand AddFamilyCommand { get; }
    public ICommand DeleteAllFamiliesCommand { get; }
    public ICommand ClearSelectedFamilyTypeCommand { get; }
    public ICommand ClearSelectedTagTypeCommand { get; }

    public bool IsAddingFamily
    {
        get => _isAddingFamily;
        private set
        {
            // A change also refreshes the button text, CanAddFamily and the command's CanExecute,
            // so the button disables while an add is running.
            if (SetProperty(ref _isAddingFamily, value))
            {
                OnPropertyChanged(nameof(AddFamilyButtonText));
                OnPropertyChanged(nameof(CanAddFamily));
                ((DelegateCommand)AddFamilyCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Adding requires that instance details are not loading, that no add is already running, and
    /// that at least one unused family/type option exists.
    /// </summary>
    public bool CanAddFamily => !IsLoadingInstanceDetails
                                && !IsAddingFamily
                                && HasUnusedFamilyTypeOption;

    public bool IsDeletingAllFamilies
    {
        get => _isDeletingAllFamilies;
        private set
        {
            if (SetProperty(ref _isDeletingAllFamilies, value))
            {
                OnPropertyChanged(nameof(CanDeleteAllFamilies));
                OnPropertyChanged(nameof(DeleteAllFamiliesButtonText));
                ((DelegateCommand)DeleteAllFamiliesCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Needs at least one family, and is false while details load or a delete-all is running.
    /// </summary>
    public bool CanDeleteAllFamilies => !IsLoadingInstanceDetails
                                        && !IsDeletingAllFamilies
                                        && Families.Count > 0;

    /// <summary>
    /// Recomputes the search on every read; no result is cached.
    /// </summary>
    public bool HasUnusedFamilyTypeOption => FindFirstUnusedFamilyTypeOption() is not null;

    public string AddFamilyButtonText => IsAddingFamily ? "Adding..." : "+ Add";

    public string DeleteAllFamiliesButtonText => IsDeletingAllFamilies ? "Deleting..." : "Delete all";

    /// <summary>
    /// Shown only when options exist but all are used. An empty option list is left to the picker's
    /// own empty text.
    /// </summary>
    public bool ShowFamilyOptionsExhaustedMessage => !HasUnusedFamilyTypeOption
                                                     && FamilyTypeOptions.Count > 0;

    public string FamilyOptionsExhaustedMessage =>
        "All available family/type choices are already used in this group.";

    public ICollectionView FamilyTypeOptionsView { get; }

    public string FamilySearchText
    {
        get => _familySearchText;
        set
        {
            if (SetProperty(ref _familySearchText, value))
            {
                // Each change cancels and disposes the previous token source before creating a new
                // one, so the refresh scheduled for earlier text has its token cancelled.
                _familySearchDebounceCts?.Cancel();
                _familySearchDebounceCts?.Dispose();
                _familySearchDebounceCts = new CancellationTokenSource();
                SafeCallback.FireAndForget(
                    "ConfigEditor.ElementSetup.RefreshFamilySearch",
                    () => DebouncedRefreshAsync(_familySearchDebounceCts, RefreshFamilyTypeOptionsView));
            }
        }
    }

    // A hidden count is appended only when it is positive.
    private static string OnlyInViewLabel(int hiddenCount) =>
        hiddenCount > 0 ? $"Only in this view ({hiddenCount} hidden)" : "Only in this view";

    public bool ShowOnlyInViewTypes
    {
        get => _showOnlyInViewTypes;
        set
        {
            if (!SetProperty(ref _showOnlyInViewTypes, value))
                return;
            // The toggle changes which rows both pickers show, so both re-derive their views.
            RefreshFamilyTypeOptionsView();
            RefreshIgnoredPickerView();
        }
    }

    /// <summary>
    /// Zero while the in-view filter is off. Otherwise it counts options the picker would show that
    /// the filter hides; for example, 10 shown options with 4 unplaced and not exempt gives 4.
    /// </summary>
    public int OutOfViewHiddenCount =>
        !ShowOnlyInViewTypes
            ? 0
            : FamilyTypeOptions.Count(option => IsFamilyTypeShownInPicker(option) && !IsFamilyTypeInViewForPicker(option));

    public string ShowOnlyInViewLabel => OnlyInViewLabel(OutOfViewHiddenCount);

    /// <summary>
    /// Always true when the filter is off. With the filter on, a row stays visible if it is placed
    /// in the view, missing, the current option, or a (family, type) pair in the kept set, which is
    /// cleared each time the picker is seeded.
    /// </summary>
    private bool IsFamilyTypeInViewForPicker(ElementFamilyTypeOptionViewModel option) =>
        !ShowOnlyInViewTypes
        || option.PlacedElementCount > 0
        || option.IsMissing
        || IsCurrentFamilyTypeOption(option)
        || _familyPickerKeptTypes.Contains((option.FamilyName, option.TypeName));

    public bool ShowFamilyPickerEmptyState => FamilyTypeOptionsView.IsEmpty;

    public string FamilyPickerEmptyText
    {
        get
        {
            // Precedence: no options at all, then search-specific text, then the count of rows
            // hidden by the filter decides between the out-of-view text and "already selected".
            if (FamilyTypeOptions.Count == 0)
                return "No element families found for this group. Load or create matching Revit families, then refresh.";
            if (!string.IsNullOrWhiteSpace(FamilySearchText))
            {
                // True when some search match is hidden only by the in-view filter, so the message
                // points at the filter instead of reporting no match.
                var inViewMatch = FamilyTypeOptions.Any(option =>
                    IsFamilyTypeShownInPicker(option)
                    && !IsFamilyTypeInViewForPicker(option)
                    && MatchesFamilyTypeSearch(option));
                return inViewMatch ? NoSearchMatchInViewText : "No element families match this search.";
            }

            return OutOfViewHiddenCount > 0
                ? NoTypesInViewText
                : "All available element families are already selected.";
        }
    }

    public FamilyViewModel? SelectedFamily
    {
        get => _selectedFamily;
        set
        {
            // Null is ignored, so once a family is selected this setter never clears it.
            if (value is null) return;
            if (SetProperty(ref _selectedFamily, value))
            {
                // Content types are reloaded before the option view refreshes and before the clear
                // command re-evaluates against the new family.
                LoadContentTypes();
                RefreshFamilyTypeOptionsView();
                OnPropertyChanged(nameof(CanClearSelectedFamilyType));
                ((DelegateCommand)ClearSelectedFamilyTypeCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public ContentTypeViewModel? SelectedContentType
    {
        get => _selectedContentType;
        set
        {
            if (SetProperty(ref _selectedContentType, value))
            {
                // The tag option is chosen for the new content type before the tag view is
                // refreshed.
                SelectTagTypeOptionForContentType();
                RefreshTagTypeOptionsView();
            }
        }
    }

    public ICollectionView TagTypeOptionsView { get; }
    public string TagTypeSearchText
    {
        get => _tagTypeSearchText;
        set
        {
            if (SetProperty(ref _tagTypeSearchText, value))
            {
                // Same debounce as the family picker search.
                _tagTypeSearchDebounceCts?.Cancel();
                _tagTypeSearchDebounceCts?.Dispose();
                _tagTypeSearchDebounceCts = new CancellationTokenSource();
                SafeCallback.FireAndForget(
                    "ConfigEditor.ElementSetup.RefreshTagSearch",
                    () => DebouncedRefreshAsync(_tagTypeSearchDebounceCts, RefreshTagTypeOptionsView));
            }
        }
    }
    public bool ShowTagTypePickerEmptyState => TagTypeOptionsView.IsEmpty;
    /// <summary>
    /// The message distinguishes no tag options at all from options filtered out by the search.
    /// </summary>
    public string TagTypePickerEmptyText => TagTypeOptions.Count == 0
        ? "No tag families found for this group. Load matching Revit tag families, then refresh."
        : "No tag families match this search.";
    public bool CanClearSelectedTagType => SelectedContentType?.CanEditTagType == true;

    /// <summary>
    /// True when ticks are pending, or when the saved selector has a named family with at least one
    /// non-blank type name.
    /// </summary>
    public bool CanClearSelectedFamilyType =>
        SelectedFamily is not null && (_pendingPickerTypesByFamily.Count > 0
                                       || SelectedFamily.Selector.ElementFamilies.Any(family =>
                                           !string.IsNullOrWhiteSpace(family.ElementFamilyName)
                                           && family.ElementFamilyTypeNames.Any(typeName =>
                                               !string.IsNullOrWhiteSpace(typeName))));

    public TagTypeOptionViewModel? SelectedTagTypeOption
    {
        get => _selectedTagTypeOption;
        set
        {
            if (value is null) return;
            // Null is ignored. When the suppression flag is set, the selection changes without
            // writing back into the content type's tag binding.
            if (SetProperty(ref _selectedTagTypeOption, value) && !_suppressTagTypeWriteBack)
                UpdateSelectedContentTagBinding(value);
        }
    }

    public ConfigEditorIssueTarget? PendingIssueTarget => _pendingIssueTarget;

    public void PrepareFamilyTypePicker(FamilyViewModel family)
    {
        // The order matters here: select the family, clear the search, reset the discard flag,
        // seed the pending ticks, then refresh the view.
        Guard.ThrowIfNull(family);
        SelectedFamily = family;
        SetFamilySearchText(string.Empty);
        // Resetting the flag stops a Cancel from an earlier session from discarding this one.
        _discardPendingPickerSelection = false;
        SeedPendingFamilyTypeSelection(family);
        // Apply ignored notes before the view and the preview target are computed.
        ApplyIgnoredNotesToFamilyTypeOptions();
        RefreshFamilyTypeOptionsView();
        family.BeginFamilyTypeEditing();
        // Preview work is skipped entirely when there is no preview surface.
        if (_previews is not null)
        {
            _previews.BeginFamilyPicker();
            // The first preview is the current row, or else the first non-missing row of the
            // filtered view.
            PreviewFamilyTypeOption(DefaultPreviewedFamilyTypeOption());
        }
    }

    public void PreviewFamilyTypeOption(ElementFamilyTypeOptionViewModel? option, bool wholeFamily = false)
    {
        // Rows with a non-null GroupName, null options and a missing preview surface are not
        // previewed.
        if (_previews is null || option is null || option.GroupName is not null)
            return;

        if (option.IsMissing)
        {
            _previews.ShowMissingElement(
                option.FamilyName,
                wholeFamily || option.TypeName == "*" ? "All types" : option.DisplayName);
            return;
        }

        // A concrete preview needs a selected runtime group; without one nothing is shown.
        if (GetSelectedRuntimeGroup() is not { } group)
            return;

        // A whole-family preview uses the family-wide placed count; for example, types with 2 and
        // 5 placements give 7 instead of the row's own count.
        var placed = wholeFamily ? option.FamilyPlacedElementCount : option.PlacedElementCount;
        var subject = new ElementPreviewSubject(
            group,
            option.FamilyName,
            wholeFamily || option.TypeName == "*" ? null : option.TypeName);
        var typeLabel = subject.TypeName is null ? "All types" : option.DisplayName;
        _previews.ShowElement(subject, option.FamilyName, $"{typeLabel} · {InViewCountText(placed)}", placed);
    }

    /// <summary>
    /// Counts are formatted in the current culture; zero or less reads "Not in this view".
    /// </summary>
    private static string InViewCountText(int placed) =>
        placed > 0
            ? $"{placed.ToString(System.Globalization.CultureInfo.CurrentCulture)} in this view"
            : "Not in this view";

    /// <summary>
    /// Walks the filtered view in display order and skips missing rows. The first row marked
    /// current wins; otherwise the first concrete row is returned, and null when there are none.
    /// </summary>
    private ElementFamilyTypeOptionViewModel? DefaultPreviewedFamilyTypeOption()
    {
        ElementFamilyTypeOptionViewModel? firstConcrete = null;
        foreach (ElementFamilyTypeOptionViewModel option in FamilyTypeOptionsView)
        {
            if (option.IsMissing)
                continue;
            if (option.IsCurrent)
                return option;
            firstConcrete ??= option;
        }
        return firstConcrete;
    }

    private void SeedPendingFamilyTypeSelection(FamilyViewModel family)
    {
        // Both sets are cleared so nothing from a previous picker session leaks into this one.
        _pendingPickerTypesByFamily.Clear();
        _familyPickerKeptTypes.Clear();
        foreach (var entry in family.Selector.ElementFamilies)
        {
            var savedTypes = EnumerateSavedFamilyTypes(entry);
            // Entries with a blank family name or no saved types add nothing.
            if (string.IsNullOrWhiteSpace(entry.ElementFamilyName) || savedTypes.Count == 0)
                continue;

            // Entries that repeat a family name merge into the same pending set.
            var pendingTypes = PendingTypesFor(entry.ElementFamilyName);
            if (savedTypes.Contains("*", StringComparer.Ordinal))
            {
                // '*' is expanded into the family's concrete type rows; it is kept literally
                // only when the family has none.
                var concreteTypes = EnumerateConcreteTypeNamesForFamily(entry.ElementFamilyName);
                // For example, a saved "*" for a family whose options list types A and B becomes
                // pending {A, B}; with no concrete options it stays {"*"}.
                if (concreteTypes.Count == 0)
                    pendingTypes.Add("*");
                else
                    pendingTypes.UnionWith(concreteTypes);
            }
            else
            {
                pendingTypes.UnionWith(savedTypes);
            }
        }
        OnPendingFamilyTypeSelectionChanged();
    }

    /// <summary>
    /// Creates the ordinal set on first use, so callers can always add to the returned set.
    /// </summary>
    private HashSet<string> PendingTypesFor(string familyName)
    {
        if (!_pendingPickerTypesByFamily.TryGetValue(familyName, out var types))
        {
            types = new HashSet<string>(StringComparer.Ordinal);
            _pendingPickerTypesByFamily[familyName] = types;
        }
        return types;
    }

    /// <summary>
    /// Includes only non-missing options of the named family (ordinal comparison), excludes "*",
    /// and removes duplicates.
    /// </summary>
    private IReadOnlyList<string> EnumerateConcreteTypeNamesForFamily(string familyName) =>
        FamilyTypeOptions
            .Where(option => !option.IsMissing)
            .Where(option => string.Equals(option.FamilyName, familyName, StringComparison.Ordinal))
            .Where(option => option.TypeName != "*")
            .Select(option => option.TypeName)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    public void ToggleFamilyTypeOption(ElementFamilyTypeOptionViewModel option)
    {
        Guard.ThrowIfNull(option);
        if (SelectedFamily is null)
            return;

        // Checkbox ticks are merely pending state. Nothing is committed until the
        // picker is closed with OK, so Cancel leaves the existing configuration exactly
        // as it was when the picker was opened.
        var pendingTypes = PendingTypesFor(option.FamilyName);
        // Remove returns false when the type was not ticked, so the same call both unticks and
        // ticks.
        if (!pendingTypes.Remove(option.TypeName))
            pendingTypes.Add(option.TypeName);
        // Empty sets are removed, so the dictionary's Count reflects only families with ticks,
        // which CanClearSelectedFamilyType relies on.
        if (pendingTypes.Count == 0)
            _pendingPickerTypesByFamily.Remove(option.FamilyName);

        OnPendingFamilyTypeSelectionChanged();
    }

    /// <summary>
    /// Only sets a flag; FinishFamilyTypePicker reads it and skips the commit.
    /// </summary>
    public void DiscardFamilyTypePicker() => _discardPendingPickerSelection = true;

    private void OnPendingFamilyTypeSelectionChanged()
    {
        // Pending ticks only change how rows are presented; refresh the view without
        // committing anything.
        RefreshFamilyTypeOptionsView();
        OnPropertyChanged(nameof(CanClearSelectedFamilyType));
    }

    public void FinishFamilyTypePicker()
    {
        // The preview surface is closed even when no family is selected.
        _previews?.EndFamilyPicker();
        if (SelectedFamily is null)
            return;
        // The bound configuration changes happen here on OK, not while the picker is open.
        var discard = _discardPendingPickerSelection;
        // The flag is consumed here, so the next session starts without a discard.
        _discardPendingPickerSelection = false;
        if (!discard)
            CommitPendingFamilyTypeSelection(SelectedFamily);
        // Pending ticks are cleared whether or not they were committed.
        _pendingPickerTypesByFamily.Clear();
        // Pending-selection derived presentation must be restored after the pending selection is cleared.
        OnPendingFamilyTypeSelectionChanged();
        SelectedFamily.EndFamilyTypeEditing();
        // Inline issues are recomputed after editing ends, so they reflect the committed
        // selection.
        ApplyInlineIssuesToFamily(SelectedFamily);
    }

    public void PrepareTagTypePicker(ContentTypeViewModel contentType)
    {
        Guard.ThrowIfNull(contentType);
        // Setting the family can reload ContentTypes, so the row is looked up again by ordinal
        // name and the passed object is only a fallback.
        SelectedFamily = contentType.ParentFamily;
        var selected = ContentTypes.FirstOrDefault(item => string.Equals(item.Name, contentType.Name, StringComparison.Ordinal))
                       ?? contentType;
        SelectedContentType = selected;
        SetTagTypeSearchText(string.Empty);
        RefreshTagTypeOptionsView();
        selected.BeginTagTypeEditing();
        // Resolve the preview target after the row is selected; skipped when there is
        // no preview surface.
        _tagPreviewTarget = _previews is null ? null : TagPreviewTargetFor(selected);
        if (_previews is not null && _tagPreviewTarget is not null)
        {
            _previews.BeginTagPicker();
            // The options are copied into an array because they are searched twice: first for the
            // current row, then for the first non-missing row.
            var allOptions = TagTypeOptionsView.Cast<TagTypeOptionViewModel>().ToArray();
            PreviewTagTypeOption(allOptions.FirstOrDefault(static option => option.IsCurrent)
                                 ?? allOptions.FirstOrDefault(static option => !option.IsMissing));
        }
    }

    public void PreviewTagTypeOption(TagTypeOptionViewModel? option)
    {
        if (_previews is null || option is null || _tagPreviewTarget is null)
            return;
        if (option.IsMissing)
        {
            _previews.ShowMissingTag(option.TagFamilyName, option.TagTypeName);
            return;
        }
        // The target supplies the group and host family; the row adds the tag family and type to
        // build the preview subject.
        var target = _tagPreviewTarget.Value;
        _previews.ShowTag(target.Subject(option.TagFamilyName, option.TagTypeName),
            option.TagFamilyName, option.TagTypeName);
    }

    /// <summary>Where a tag-type preview points: the selected group plus the host family
    /// chosen from the row's configured families. Null when no group is selected.</summary>
    private TagPreviewTarget? TagPreviewTargetFor(ContentTypeViewModel contentType)
    {
        if (GetSelectedRuntimeGroup() is not { } group)
            return null;
        return new TagPreviewTarget(group, TagHostFamily(contentType.ParentFamily, group));
    }

    /// <summary>The configured family with the most of the group's elements placed in the
    /// current view. Null when the group has no loaded types or none of its configured
    /// families is placed in the view.</summary>
    private string? TagHostFamily(FamilyViewModel family, ElementGroup group)
    {
        // Returns null when the snapshot has no types for the group.
        if (!_getProjectSnapshot().ElementTypesByGroup.TryGetValue(group, out var types))
            return null;
        var rowFamilies = family.Selector.ElementFamilies
            .Select(entry => entry.ElementFamilyName)
            .ToHashSet(StringComparer.Ordinal);
        // Only types used in the active view whose family is configured on the row count. Usage is
        // summed per family; for example, A with 2+1 beats B with 2, so the result is A.
        return types.Where(type => type.ActiveViewUsageCount > 0 && rowFamilies.Contains(type.FamilyName))
            .GroupBy(type => type.FamilyName, StringComparer.Ordinal)
            .OrderByDescending(types => types.Sum(type => type.ActiveViewUsageCount))
            .Select(types => types.Key)
            .FirstOrDefault();
    }

    public void FinishTagTypePicker()
    {
        _previews?.EndTagPicker();
        // The target is cleared before the null check, so a stale target never carries into the
        // next picker.
        _tagPreviewTarget = null;
        if (SelectedContentType is null)
            return;
        SelectedContentType.EndTagTypeEditing();
        // The inline issue is recomputed for the edited row once editing ends.
        SelectedContentType.InlineIssue = FindContentInlineIssue(
            SelectedContentType.ParentFamily, SelectedContentType.Name);
    }

    public bool SelectIssueTarget(ConfigEditorIssueTarget target)
    {
        Guard.ThrowIfNull(target);
        // A blank or unknown group returns false. A known group is expanded, and with no instance
        // name that alone counts as success.
        var group = string.IsNullOrWhiteSpace(target.ElementGroup)
            ? null
            : Groups.FirstOrDefault(group => string.Equals(group.Name, target.ElementGroup, StringComparison.Ordinal));
        if (group is null) return false;

        group.IsExpanded = true;
        if (string.IsNullOrWhiteSpace(target.InstanceName)) return true;
        var instance = group.Instances.FirstOrDefault(instance => string.Equals(instance.Name, target.InstanceName, StringComparison.Ordinal));
        if (instance is null) return false;

        // The target is stored before the instance is selected and then applied explicitly, and
        // the event is raised only after family and content rows are selected.
        _pendingIssueTarget = target;
        SelectedInstance = instance;
        ApplyPendingIssueTargetSelection();
        IssueTargetSelected?.Invoke(target);
        return true;
    }

    private void ApplyPendingIssueTargetSelection()
    {
        // Nothing is applied when no target is pending or the pending target belongs to a
        // different instance; otherwise the family row is selected before the content-type row.
        if (_pendingIssueTarget is not { } target) return;
        if (!IsCurrentInstanceTarget(target)) return;

        SelectFamilyIssueTarget(target);
        SelectContentTypeIssueTarget(target);
    }

    public void ClearPendingIssueTarget(ConfigEditorIssueTarget target)
    {
        // Clears only when the given target equals the pending one, so clearing an older target
        // cannot drop a newer one.
        if (_pendingIssueTarget == target)
            _pendingIssueTarget = null;
    }

}
