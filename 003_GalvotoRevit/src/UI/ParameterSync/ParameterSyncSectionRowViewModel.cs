/*
 * Holds the state of one section of the parameter sync screen: the chosen Revit element group, a
 * scope catalog, the saved scope selection, and the parameter mapping rows that belong to it.
 * Setting Catalog flattens it into picker rows and builds a grouped, filtered view over them.
 * Setting Scope, SelectedRevitGroup or Catalog calls RefreshScopeView, which resolves the in-view
 * members, recomputes the check states and raises change notices for every derived display
 * property. Coverage and TargetClaims drive the Describe methods that explain why a parameter
 * cannot be used, and a change to either refreshes every mapping's options. Mapping rows are
 * subscribed when added and are unsubscribed and disposed on removal or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

public sealed class ParameterSyncSectionRowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared empty dictionary used as the starting value of _targetClaims, so the TargetClaims
    /// setter can compare counts and entries before any claims are assigned.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> NoTargetClaims =
        new Dictionary<string, int>(StringComparer.Ordinal);
    private IReadOnlyList<ParameterSyncRevitElementGroupOption> _availableRevitGroups = Array.Empty<ParameterSyncRevitElementGroupOption>();
    private ParameterSyncRevitElementGroup? _selectedRevitGroup;
    private ParameterSyncScopeCatalog _catalog;
    private ParameterSyncScopeSelection _scope;
    private IReadOnlyList<ParameterSyncScopeMember> _inViewMembers = Array.Empty<ParameterSyncScopeMember>();
    private IReadOnlyList<ParameterSyncScopePickerRow> _pickerRows = Array.Empty<ParameterSyncScopePickerRow>();
    private IReadOnlyList<ParameterSyncParameterCoverage> _coverage = Array.Empty<ParameterSyncParameterCoverage>();
    /// <summary>
    /// Coverage indexed by parameter StableKey with ordinal comparison; rebuilt whenever Coverage
    /// changes.
    /// </summary>
    private Dictionary<string, ParameterSyncParameterCoverage> _coverageByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a target parameter's StableKey to the number of the section that already writes it.
    /// </summary>
    private IReadOnlyDictionary<string, int> _targetClaims = NoTargetClaims;
    private int? _duplicateOfSectionNumber;
    private ICollectionView _pickerRowsView;
    private int _sectionNumber;
    private bool _isRevitGroupPickerOpen;
    private bool _isPrimaryPickerOpen;
    private string _primarySearchText = string.Empty;
    private ParameterSyncSectionIndicatorState _indicatorState;
    /// <summary>
    /// Token source for the pending search refresh; it is replaced through ParameterSyncLifecycle
    /// on each search text change and cancelled on Dispose.
    /// </summary>
    private CancellationTokenSource? _primarySearchDebounceCts;
    private bool _isDisposed;

    public ParameterSyncSectionRowViewModel()
    {
        ParameterMappings = new ObservableCollection<ParameterSyncParameterMappingRowViewModel>();
        // Empty placeholder view, so PickerRowsView and ShowPrimaryPickerEmptyState have a view to
        // read before a Catalog is assigned.
        _pickerRowsView = new ListCollectionView(Array.Empty<ParameterSyncScopePickerRow>());
    }

    public Guid SectionId { get; init; }
    public ObservableCollection<ParameterSyncParameterMappingRowViewModel> ParameterMappings { get; }
    public IReadOnlyList<ParameterSyncRevitElementGroupOption> AvailableRevitGroups { get => _availableRevitGroups; set => SetProperty(ref _availableRevitGroups, value); }
    public ParameterSyncRevitElementGroup? SelectedRevitGroup
    {
        get => _selectedRevitGroup;
        set
        {
            // SetProperty returns false when the value is unchanged, so no dependent notices are
            // raised and no refresh runs.
            if (!SetProperty(ref _selectedRevitGroup, value))
            {
                return;
            }

            OnPropertyChanged(nameof(SelectedRevitGroupOption));
            OnPropertyChanged(nameof(RevitGroupDisplay));
            OnPropertyChanged(nameof(IsScopeEnabled));
            OnPropertyChanged(nameof(PrimaryLabel));
            OnPropertyChanged(nameof(SecondaryLabel));
            RefreshScopeView();
        }
    }

    public ParameterSyncScopeCatalog Catalog
    {
        get => _catalog;
        set
        {
            if (!SetProperty(ref _catalog, value))
            {
                return;
            }

            // Flattens the catalog into one row per primary and secondary pair. For example,
            // primary A with secondaries x and y plus primary B with z gives the rows (A,x), (A,y)
            // and (B,z). A null catalog yields no rows.
            _pickerRows = (_catalog?.Primaries ?? Array.Empty<ParameterSyncPrimaryOption>())
                .SelectMany(primary => _catalog.SecondariesOf(primary.Key)
                    .Select(secondary => new ParameterSyncScopePickerRow(primary, secondary)))
                .ToArray();
            // The view wraps a list copy of the rows. Its filter reads PrimarySearchText each time
            // the view is refreshed, and grouping by PrimaryKey places each row under its primary.
            var view = new ListCollectionView(_pickerRows.ToList())
            {
                Filter = FilterPickerRow
            };
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ParameterSyncScopePickerRow.PrimaryKey)));
            PickerRowsView = view;
            OnPropertyChanged(nameof(ShowPrimaryPickerEmptyState));
            OnPropertyChanged(nameof(PrimaryPickerEmptyText));
            // Brings the new rows' check states into line with the current Scope.
            RefreshScopeView();
        }
    }

    public ParameterSyncScopeSelection Scope
    {
        get => _scope;
        set
        {
            if (SetProperty(ref _scope, value))
            {
                RefreshScopeView();
            }
        }
    }

    public IReadOnlyList<ParameterSyncParameterCoverage> Coverage
    {
        get => _coverage;
        set
        {
            if (!SetProperty(ref _coverage, value))
            {
                return;
            }

            // Grouping before ToDictionary keeps the first coverage for each StableKey, so
            // duplicate keys do not make ToDictionary throw.
            _coverageByKey = _coverage
                .GroupBy(coverage => coverage.Option.Identity.StableKey, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            RefreshMappingOptions();
        }
    }

    public IReadOnlyDictionary<string, int> TargetClaims
    {
        get => _targetClaims;
        set
        {
            // Compares entries rather than references. A new dictionary holding the same pairs,
            // such as {"k":1} replacing {"k":1}, returns early; {"k":2} is stored and refreshes
            // the mappings.
            if (_targetClaims.Count == value.Count && value.All(
                    entry => _targetClaims.TryGetValue(entry.Key, out var current) && current == entry.Value))
            {
                return;
            }

            _targetClaims = value;
            OnPropertyChanged(nameof(TargetClaims));
            RefreshMappingOptions();
        }
    }

    public int SectionNumber { get => _sectionNumber; set { if (SetProperty(ref _sectionNumber, value)) OnPropertyChanged(nameof(SectionTitle)); } }
    public string SectionTitle => $"Section {SectionNumber}";
    /// <summary>
    /// When the scope has members in view, the key is the group, the primary key and the distinct
    /// in-view secondary keys sorted ordinally, joined by "|". Two scopes that resolve to the same
    /// in-view secondaries therefore give the same key. Otherwise the scope's own CacheKey is used.
    /// </summary>
    public string? SelectionKey => Scope is null
        ? null
        : IsInView
            ? string.Join("|", new[] { Scope.RevitGroup.ToString(), Scope.PrimaryKey }
                .Concat(_inViewMembers.Select(member => member.SecondaryKey).Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal)))
            : Scope.CacheKey;
    public int? DuplicateOfSectionNumber { get => _duplicateOfSectionNumber; set { if (SetProperty(ref _duplicateOfSectionNumber, value)) { OnPropertyChanged(nameof(DuplicateSelectionText)); OnPropertyChanged("HasDuplicateSelection"); } } }
    /// <summary>
    /// Example: a DuplicateOfSectionNumber of 2 gives "Same as Section 2."; null gives an empty
    /// string.
    /// </summary>
    public string DuplicateSelectionText => DuplicateOfSectionNumber is { } sectionNumber ? $"Same as Section {sectionNumber}." : string.Empty;
    public IReadOnlyList<ParameterSyncScopeMember> InViewMembers => _inViewMembers;
    public bool IsInView => _inViewMembers.Count > 0;
    /// <summary>
    /// Differs from !IsInView: it is false when no scope is set, so the not-in-view message only
    /// shows for a saved selection.
    /// </summary>
    public bool IsNotInView => Scope is not null && _inViewMembers.Count == 0;
    public string NotInViewText => "Nothing from this saved selection is in the active view. It is kept and syncs from a view that shows these " + SecondaryNoun + ".";
    public ICollectionView PickerRowsView { get => _pickerRowsView; private set => SetProperty(ref _pickerRowsView, value); }
    public string PrimarySearchText
    {
        get => _primarySearchText;
        set
        {
            if (SetProperty(ref _primarySearchText, value))
            {
                // Each change swaps in a new token source and hands it, along with
                // RefreshPickerRowsView, to the search helper. The returned task is deliberately
                // not awaited.
                ReplaceDebounceCts(ref _primarySearchDebounceCts);
                if (_primarySearchDebounceCts is not null)
                {
                    _ = ParameterSyncSearchHelper.DebouncedRefreshAsync(_primarySearchDebounceCts, RefreshPickerRowsView);
                }
            }
        }
    }
    public bool IsRevitGroupPickerOpen { get => _isRevitGroupPickerOpen; set => SetProperty(ref _isRevitGroupPickerOpen, value); }
    public bool IsPrimaryPickerOpen { get => _isPrimaryPickerOpen; set => SetProperty(ref _isPrimaryPickerOpen, value); }
    public bool IsScopeEnabled => SelectedRevitGroup is not null;
    public bool AreParameterDropdownsEnabled => IsInView;
    public bool IsChangeEnabled => ParameterMappings.Any(mapping => mapping.IsChangeEnabled);
    public bool IsBusy => ParameterMappings.Any(mapping => mapping.IsBusy);
    public ParameterSyncSectionIndicatorState IndicatorState { get => _indicatorState; set => SetProperty(ref _indicatorState, value); }
    /// <summary>
    /// Returns null when no group is selected or the selected group is not among
    /// AvailableRevitGroups; RevitGroupDisplay then falls back to a prompt.
    /// </summary>
    public ParameterSyncRevitElementGroupOption SelectedRevitGroupOption => AvailableRevitGroups.FirstOrDefault(option => option.Group == SelectedRevitGroup);
    public string RevitGroupDisplay => SelectedRevitGroupOption?.DisplayName ?? "Select element group";
    public string PrimaryLabel => Labels.Primary;
    public string SecondaryLabel => Labels.Secondary;
    private string SecondaryNoun => SecondaryLabel.ToLowerInvariant();
    /// <summary>
    /// With no group selected, the labels default to "Family" and "Types".
    /// </summary>
    private (string Primary, string Secondary) Labels => SelectedRevitGroup is { } group
        ? ParameterSyncScopeAxes.Labels(group)
        : ("Family", "Types");
    /// <summary>
    /// Null when there is no scope or catalog, or when the scope's primary key is not in the
    /// catalog.
    /// </summary>
    public ParameterSyncPrimaryOption SelectedPrimaryOption => Scope is null ? null : Catalog?.Primaries.FirstOrDefault(option => string.Equals(option.Key, Scope.PrimaryKey, StringComparison.Ordinal));
    public string PrimaryDisplay => Scope is null ? "Select " + PrimaryLabel.ToLowerInvariant() : SelectedPrimaryOption?.DisplayName ?? Scope.PrimaryKey;
    public string SecondaryDisplay
    {
        get
        {
            if (Scope is null)
            {
                return string.Empty;
            }

            // If the saved primary is absent from the catalog, it is treated as having no
            // secondaries in view.
            IReadOnlyList<ParameterSyncSecondaryOption> inView = SelectedPrimaryOption is null
                ? Array.Empty<ParameterSyncSecondaryOption>()
                : Catalog.SecondariesOf(Scope.PrimaryKey);
            ParameterSyncSecondaryOption[] matching = inView
                .Where(option => Scope.Includes(option.Key))
                .ToArray();
            // Nothing matches in view. A chosen scope lists its saved keys as they are; any other
            // scope reports "Not in this view".
            if (matching.Length == 0)
            {
                return Scope.Secondary is ParameterSyncSecondaryScope.Chosen saved
                    ? string.Join(", ", saved.Keys)
                    : "Not in this view";
            }

            if (Scope.Secondary is ParameterSyncSecondaryScope.All)
            {
                // Example: an All scope whose primary has 5 secondaries in view, with "Types" as
                // the label, gives "All 5 types in view".
                return $"All {inView.Count} {SecondaryNoun} in view";
            }

            // Two or fewer matches are named individually. Otherwise the text is a count, for
            // example "3 of 7 types".
            return matching.Length <= 2
                ? string.Join(", ", matching.Select(option => option.DisplayName))
                : $"{matching.Length} of {inView.Count} {SecondaryNoun}";
        }
    }
    public bool HasSecondaryDisplay => SecondaryDisplay.Length > 0;
    public string HiddenSavedSecondariesText
    {
        get
        {
            // Applies only to a scope with explicitly chosen secondaries that has at least one
            // member in view.
            if (Scope?.Secondary is not ParameterSyncSecondaryScope.Chosen saved || !IsInView)
            {
                return string.Empty;
            }

            var inView = Catalog.SecondariesOf(Scope.PrimaryKey);
            // Saved keys that have no matching secondary in the catalog for the selected primary.
            var hidden = saved.Keys
                .Where(key => !inView.Any(option => string.Equals(option.Key, key, StringComparison.Ordinal)))
                .ToArray();
            return hidden.Length == 0 ? string.Empty : "Also saved, not in this view: " + string.Join(", ", hidden);
        }
    }
    public bool HasHiddenSavedSecondaries => HiddenSavedSecondariesText.Length > 0;
    public bool ShowPrimaryPickerEmptyState => PickerRowsView.IsEmpty;
    public bool CanClearScope => Scope is not null;
    /// <summary>
    /// Separates an empty catalog from a search that filtered every row out.
    /// </summary>
    public string PrimaryPickerEmptyText => _pickerRows.Count == 0 ? "No " + RevitGroupDisplay + " elements in this view." : "Nothing matches this search.";

    public ParameterSyncParameterCoverage FindCoverage(string stableKey)
        => _coverageByKey.TryGetValue(stableKey, out var coverage) ? coverage : null;

    public string DescribeUnavailableSource(ParameterSyncParameterIdentity identity)
        => DescribeMissing(identity);

    public string DescribeUnavailableTarget(ParameterSyncParameterIdentity identity)
        => DescribeMissing(identity) ?? (_targetClaims.TryGetValue(identity.StableKey, out var number)
            ? $"Already written by Section {number}"
            : null);

    public string DescribeMappingIssue(ParameterSyncParameterMappingRowViewModel mapping)
    {
        // With nothing in view, no coverage can be checked, so no issue is reported.
        if (!IsInView)
        {
            return null;
        }

        ParameterSyncParameterIdentity source = mapping.SelectedSourceParameter;
        // Checks run in order: source coverage, then target coverage, then whether another section
        // already claims the target.
        if (source is not null && DescribeMissing(source) is { } issue)
        {
            return $"Copy parameter \"{source.DefinitionName}\": {issue}.";
        }

        ParameterSyncParameterIdentity target = mapping.SelectedTargetParameter;
        if (target is null)
        {
            return null;
        }

        if (DescribeMissing(target) is { } missingTarget)
        {
            return $"Paste parameter \"{target.DefinitionName}\": {missingTarget}.";
        }

        return _targetClaims.TryGetValue(target.StableKey, out var claimed)
            ? $"Section {claimed} already writes \"{target.DefinitionName}\" on some of the same elements. Pick another paste parameter or untick the shared {SecondaryNoun}."
            : null;
    }

    private string DescribeMissing(ParameterSyncParameterIdentity identity)
    {
        ParameterSyncParameterCoverage coverage = FindCoverage(identity.StableKey);
        // A parameter with no coverage entry is reported as absent from the resolved elements.
        if (coverage is null)
        {
            return "not on these elements";
        }

        // A common parameter has no issue. Otherwise the message names the secondaries it is
        // missing from.
        return coverage.IsCommon ? null : "missing in " + FormatSecondaries(coverage.MissingIn) + " · untick to use";
    }

    private string FormatSecondaries(IReadOnlyList<string> keys)
    {
        // Each missing key is turned into the display name of the picker row for the current
        // primary and that secondary; if there is no such row, the raw key is used.
        var names = keys.Select(key => _pickerRows
            .FirstOrDefault(row => string.Equals(row.PrimaryKey, Scope?.PrimaryKey, StringComparison.Ordinal)
                && string.Equals(row.SecondaryKey, key, StringComparison.Ordinal))
            ?.SecondaryDisplay ?? key).ToArray();
        // More than three names are cut short. For example, five names give "a, b, c +2 more".
        return names.Length > 3 ? $"{string.Join(", ", names.Take(3))} +{names.Length - 3} more" : string.Join(", ", names);
    }

    public void RefreshScopeView()
    {
        // Without both a scope and a catalog there are no in-view members, so IsInView becomes
        // false.
        _inViewMembers = Scope is null || Catalog is null ? Array.Empty<ParameterSyncScopeMember>() : Catalog.Resolve(Scope);
        foreach (var group in _pickerRows.GroupBy(row => row.PrimaryKey, StringComparer.Ordinal))
        {
            // Only rows under the scope's primary can be checked; rows under every other primary
            // are cleared.
            bool isSelectedPrimary = Scope is not null && string.Equals(Scope.PrimaryKey, group.Key, StringComparison.Ordinal);
            int checkedCount = 0;
            foreach (ParameterSyncScopePickerRow row in group)
            {
                row.IsChecked = isSelectedPrimary && Scope.Includes(row.SecondaryKey);
                checkedCount += row.IsChecked ? 1 : 0;
            }

            // Tri-state check for the primary. No rows checked gives false, all checked gives
            // true, and some checked gives null; for example, 2 of 3 gives null.
            bool? primaryState = checkedCount == 0 ? false : checkedCount == group.Count() ? true : null;
            foreach (var row in group)
            {
                row.IsPrimaryChecked = primaryState;
            }
        }

        // Raises notices for every property derived from Scope or _inViewMembers, because they are
        // computed on read.
        OnPropertyChanged(nameof(InViewMembers));
        OnPropertyChanged(nameof(IsInView));
        OnPropertyChanged(nameof(IsNotInView));
        OnPropertyChanged(nameof(NotInViewText));
        OnPropertyChanged(nameof(AreParameterDropdownsEnabled));
        OnPropertyChanged(nameof(SelectedPrimaryOption));
        OnPropertyChanged(nameof(PrimaryDisplay));
        OnPropertyChanged(nameof(SecondaryDisplay));
        OnPropertyChanged(nameof(HasSecondaryDisplay));
        OnPropertyChanged(nameof(HiddenSavedSecondariesText));
        OnPropertyChanged(nameof(HasHiddenSavedSecondaries));
        OnPropertyChanged(nameof(CanClearScope));
    }

    public ParameterSyncParameterMappingRowViewModel AddMapping(ParameterSyncParameterIdentity sourceParameter = null, ParameterSyncParameterIdentity targetParameter = null)
    {
        // Section is set to this section, so the new row's options can be built against its
        // coverage and claims.
        var mapping = new ParameterSyncParameterMappingRowViewModel
        {
            MappingId = Guid.NewGuid(),
            Section = this,
            SelectedSourceParameter = sourceParameter,
            SelectedTargetParameter = targetParameter,
            MessageLine = "Press Verify to check this section."
        };
        // Options are refreshed before the handler is attached, so notices raised during this
        // first refresh do not reach OnMappingPropertyChanged.
        mapping.RefreshParameterOptions();
        mapping.PropertyChanged += OnMappingPropertyChanged;
        ParameterMappings.Add(mapping);
        OnPropertyChanged(nameof(IsChangeEnabled));
        OnPropertyChanged(nameof(IsBusy));
        return mapping;
    }

    public bool RemoveMapping(Guid mappingId)
    {
        ParameterSyncParameterMappingRowViewModel mapping = FindMapping(mappingId);
        if (mapping is null)
        {
            return false;
        }

        // Detaches the handler first, so the disposed row can no longer trigger refreshes of this
        // section.
        mapping.PropertyChanged -= OnMappingPropertyChanged;
        ParameterMappings.Remove(mapping);
        mapping.Dispose();
        OnPropertyChanged(nameof(IsChangeEnabled));
        OnPropertyChanged(nameof(IsBusy));
        return true;
    }

    public void Dispose()
    {
        // A repeated Dispose call does nothing.
        if (_isDisposed)
        {
            return;
        }
        _isDisposed = true;

        ParameterSyncLifecycle.CancelAndDisposeCts(ref _primarySearchDebounceCts);

        // Iterates over a copy, because the collection is cleared after each row has been detached
        // and disposed.
        foreach (ParameterSyncParameterMappingRowViewModel mapping in ParameterMappings.ToArray())
        {
            mapping.PropertyChanged -= OnMappingPropertyChanged;
            mapping.Dispose();
        }

        ParameterMappings.Clear();
    }

    private static void ReplaceDebounceCts(ref CancellationTokenSource? field)
    {
        ParameterSyncLifecycle.ReplaceDebounceCts(ref field);
    }

    public ParameterSyncParameterMappingRowViewModel FindMapping(Guid mappingId)
        => ParameterMappings.FirstOrDefault(mapping => mapping.MappingId == mappingId);

    public bool HasSourceParameter(ParameterSyncParameterIdentity identity)
        => ParameterMappings.Any(mapping => SameParameter(mapping.SelectedSourceParameter, identity));

    public bool HasTargetParameter(ParameterSyncParameterIdentity identity, Guid? excludingMappingId = null)
        => ParameterMappings.Any(mapping => mapping.MappingId != excludingMappingId
            && SameParameter(mapping.SelectedTargetParameter, identity));

    public ParameterSyncScopePickerRow FirstCheckedPickerRow => _pickerRows.FirstOrDefault(row => row.IsChecked);
    public ParameterSyncSectionState ToState() => new(
        SectionId,
        AvailableRevitGroups,
        SelectedRevitGroup,
        Scope,
        Coverage,
        ParameterMappings.Select(mapping => mapping.ToState()).ToArray(),
        IsScopeEnabled,
        IsNotInView,
        AreParameterDropdownsEnabled,
        IsChangeEnabled,
        IsBusy,
        IndicatorState);
    public ParameterSyncSectionExecutionState CaptureExecutionState() => new(
        IndicatorState,
        ParameterMappings.Select(mapping => mapping.CaptureExecutionState()).ToArray());

    public void RestoreExecutionState(ParameterSyncSectionExecutionState state)
    {
        IndicatorState = state.IndicatorState;
        // States are restored by position up to the shorter of the two lists; extra states or rows
        // are left as they are.
        for (int index = 0; index < state.MappingStates.Count && index < ParameterMappings.Count; index++)
        {
            ParameterMappings[index].RestoreExecutionState(state.MappingStates[index]);
        }

        OnPropertyChanged(nameof(IsChangeEnabled));
        OnPropertyChanged(nameof(IsBusy));
    }
    public void ClearPrimarySearch() => PrimarySearchText = string.Empty;

    private void RefreshMappingOptions()
    {
        foreach (ParameterSyncParameterMappingRowViewModel mapping in ParameterMappings)
        {
            mapping.RefreshParameterOptions();
        }
    }

    private void OnMappingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A change to one row's source or target refreshes the options of every row, so each row's
        // lists reflect the selections across the whole section.
        if (e.PropertyName is nameof(ParameterSyncParameterMappingRowViewModel.SelectedSourceParameter)
            or nameof(ParameterSyncParameterMappingRowViewModel.SelectedTargetParameter))
        {
            RefreshMappingOptions();
        }
        // The section's IsChangeEnabled and IsBusy aggregate over all rows, so they are
        // re-announced whenever a row's own value changes.
        if (e.PropertyName is nameof(ParameterSyncParameterMappingRowViewModel.IsChangeEnabled)
            or nameof(ParameterSyncParameterMappingRowViewModel.IsBusy))
        {
            OnPropertyChanged(nameof(IsChangeEnabled));
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    private static bool SameParameter(
        ParameterSyncParameterIdentity selected, ParameterSyncParameterIdentity candidate)
        => selected is not null && string.Equals(selected.StableKey, candidate.StableKey, StringComparison.Ordinal);

    private void RefreshPickerRowsView()
    {
        // Reapplies FilterPickerRow with the current search text, then updates the empty-state
        // properties that depend on the filtered result.
        PickerRowsView.Refresh();
        OnPropertyChanged(nameof(ShowPrimaryPickerEmptyState));
        OnPropertyChanged(nameof(PrimaryPickerEmptyText));
    }

    /// <summary>
    /// A blank search shows every row. Otherwise the tokens are matched against the row's primary
    /// and secondary display names.
    /// </summary>
    private bool FilterPickerRow(object item) => item is ParameterSyncScopePickerRow row
        && (string.IsNullOrWhiteSpace(PrimarySearchText) || ParameterSyncSearchHelper.MatchesSearchTokens(PrimarySearchText,
            new[] { row.PrimaryDisplay, row.SecondaryDisplay }));
}
