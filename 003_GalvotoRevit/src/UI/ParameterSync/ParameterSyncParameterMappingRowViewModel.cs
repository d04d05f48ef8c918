/*
 * Backs one source-to-target mapping row with two searchable parameter pickers.
 * RefreshParameterOptions builds the source and target choice lists from the owning Section's
 * coverage, sorts them, and wraps them in new filtered collection views. Section must be set
 * before that call, because the filters and most display properties read from it. Each change to
 * the search text gets a new token from ParameterSyncLifecycle and passes the view refresh to
 * ParameterSyncSearchHelper.DebouncedRefreshAsync. Dispose cancels and disposes both search
 * tokens.
 */
using System.ComponentModel;
using System.Windows.Data;
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

public sealed class ParameterSyncParameterMappingRowViewModel : ObservableObject, IDisposable
{
    private ParameterSyncParameterIdentity? _selectedSourceParameter;
    private ParameterSyncParameterIdentity? _selectedTargetParameter;
    private string _messageLine = string.Empty;
    private string? _issue;
    private bool _isChangeEnabled;
    private bool _isBusy;
    private bool _isSourceParameterPickerOpen;
    private bool _isTargetParameterPickerOpen;
    private string _sourceParameterSearchText = string.Empty;
    private string _targetParameterSearchText = string.Empty;
    private ICollectionView _sourceParameterOptionsView;
    private ICollectionView _targetParameterOptionsView;
    private CancellationTokenSource? _sourceParameterSearchDebounceCts;
    private CancellationTokenSource? _targetParameterSearchDebounceCts;
    private IReadOnlyList<ParameterSyncParameterChoice> _sourceChoices = [];
    private IReadOnlyList<ParameterSyncParameterChoice> _targetChoices = [];
    private bool _isDisposed;

    public ParameterSyncParameterMappingRowViewModel()
    {
        // Each picker gets an empty view with its filter already set, so bindings and the
        // empty-state properties have a non-null view before RefreshParameterOptions runs.
        _sourceParameterOptionsView = new ListCollectionView(Array.Empty<ParameterSyncParameterChoice>());
        _sourceParameterOptionsView.Filter = FilterSourceParameterOption;
        _targetParameterOptionsView = new ListCollectionView(Array.Empty<ParameterSyncParameterChoice>());
        _targetParameterOptionsView.Filter = FilterTargetParameterOption;
    }

    public Guid MappingId { get; init; }

    /// <summary>
    /// Assigned through init by whoever creates the row. Because of null!, the compiler does not
    /// check it, yet the filters, coverage lookups and RefreshParameterOptions all dereference it.
    /// </summary>
    public ParameterSyncSectionRowViewModel Section { get; init; } = null!;

    public ParameterSyncParameterIdentity? SelectedSourceParameter
    {
        get => _selectedSourceParameter;
        set
        {
            // SetProperty returns false for an equal value, so the dependent display properties
            // are raised only on a real change.
            if (SetProperty(ref _selectedSourceParameter, value))
                RaiseSelectionDisplayChanged();
        }
    }

    public ParameterSyncParameterIdentity? SelectedTargetParameter
    {
        get => _selectedTargetParameter;
        set
        {
            if (SetProperty(ref _selectedTargetParameter, value))
                RaiseSelectionDisplayChanged();
        }
    }

    public string MessageLine
    {
        get => _messageLine;
        set => SetProperty(ref _messageLine, value);
    }

    public string? Issue
    {
        get => _issue;
        set
        {
            // HasIssue and ShowMessageLine are derived from Issue, so they are raised only when
            // Issue actually changes. An empty string counts as no issue, the same as null.
            if (!SetProperty(ref _issue, value))
                return;
            OnPropertyChanged(nameof(HasIssue));
            OnPropertyChanged(nameof(ShowMessageLine));
        }
    }

    public bool HasIssue => !string.IsNullOrEmpty(Issue);

    public bool ShowMessageLine => !HasIssue;

    public bool IsChangeEnabled
    {
        get => _isChangeEnabled;
        set => SetProperty(ref _isChangeEnabled, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string SourceParameterSearchText
    {
        get => _sourceParameterSearchText;
        set
        {
            if (!SetProperty(ref _sourceParameterSearchText, value))
                return;
            // Each change replaces the token source through ParameterSyncLifecycle and then starts
            // the debounced refresh with it. The pattern check skips the refresh if the field is
            // left null.
            ReplaceDebounceCts(ref _sourceParameterSearchDebounceCts);
            if (_sourceParameterSearchDebounceCts is { } cts)
                ParameterSyncSearchHelper.DebouncedRefreshAsync(cts, RefreshSourceParameterOptionsView);
        }
    }

    public string TargetParameterSearchText
    {
        get => _targetParameterSearchText;
        set
        {
            if (!SetProperty(ref _targetParameterSearchText, value))
                return;
            // Uses the same debounce path as the source search, but refreshes the target view.
            ReplaceDebounceCts(ref _targetParameterSearchDebounceCts);
            if (_targetParameterSearchDebounceCts is { } cts)
                ParameterSyncSearchHelper.DebouncedRefreshAsync(cts, RefreshTargetParameterOptionsView);
        }
    }

    public bool IsSourceParameterPickerOpen
    {
        get => _isSourceParameterPickerOpen;
        set => SetProperty(ref _isSourceParameterPickerOpen, value);
    }

    public bool IsTargetParameterPickerOpen
    {
        get => _isTargetParameterPickerOpen;
        set => SetProperty(ref _isTargetParameterPickerOpen, value);
    }

    public ICollectionView SourceParameterOptionsView
    {
        get => _sourceParameterOptionsView;
        // The setter is private because only RefreshParameterOptions swaps in a new view.
        // SetProperty then tells bindings about the new instance.
        private set => SetProperty(ref _sourceParameterOptionsView, value);
    }

    public ICollectionView TargetParameterOptionsView
    {
        get => _targetParameterOptionsView;
        private set => SetProperty(ref _targetParameterOptionsView, value);
    }

    /// <summary>
    /// Looks up the selected identity by StableKey, using an ordinal comparison, in the last-built
    /// choice list. It returns null when nothing is selected, or when the key is not in the list,
    /// for example before RefreshParameterOptions has run.
    /// </summary>
    public ParameterSyncParameterChoice? SelectedSourceChoice => FindChoice(_sourceChoices, SelectedSourceParameter);

    public ParameterSyncParameterChoice? SelectedTargetChoice => FindChoice(_targetChoices, SelectedTargetParameter);

    /// <summary>
    /// Resolves the option through the section's coverage by StableKey, not through the choice
    /// list, so it works before RefreshParameterOptions has run.
    /// </summary>
    public ParameterSyncParameterOption? SelectedSourceParameterOption
        => SelectedSourceParameter is null
            ? null
            : Section.FindCoverage(SelectedSourceParameter.StableKey)?.Option;

    public ParameterSyncParameterOption? SelectedTargetParameterOption
        => SelectedTargetParameter is null
            ? null
            : Section.FindCoverage(SelectedTargetParameter.StableKey)?.Option;

    /// <summary>
    /// Uses the coverage option's display name first, then the identity's raw DefinitionName, then
    /// a prompt when nothing is selected.
    /// </summary>
    public string SourceParameterDisplay =>
        SelectedSourceParameterOption?.DisplayName ?? SelectedSourceParameter?.DefinitionName ?? "Select parameter";

    public string TargetParameterDisplay =>
        SelectedTargetParameterOption?.DisplayName ?? SelectedTargetParameter?.DefinitionName ?? "Select parameter";

    public string? SourceParameterToolTip =>
        SelectedSourceParameterOption?.FullDisplayName ?? SelectedSourceParameter?.DefinitionName;

    public string? TargetParameterToolTip =>
        SelectedTargetParameterOption?.FullDisplayName ?? SelectedTargetParameter?.DefinitionName;

    /// <summary>
    /// IsEmpty reads the filtered view. It is true when there are no choices at all, and also when
    /// the filters hide every choice.
    /// </summary>
    public bool ShowSourceParameterPickerEmptyState => SourceParameterOptionsView.IsEmpty;

    public bool ShowTargetParameterPickerEmptyState => TargetParameterOptionsView.IsEmpty;

    /// <summary>
    /// The message is chosen in this order. With no choices at all, it says none exist. If choices
    /// exist but none pass the filter while the search is blank, it says none are available.
    /// Otherwise the search is to blame: with five choices and a search that hides all of them, the
    /// text is "No parameters match this search."
    /// </summary>
    public string SourceParameterPickerEmptyText
        => _sourceChoices.Count == 0
            ? "No parameters are available for this selection."
            : string.IsNullOrWhiteSpace(SourceParameterSearchText)
                ? "No parameters are available."
                : "No parameters match this search.";

    public string TargetParameterPickerEmptyText
        => _targetChoices.Count == 0
            ? "No parameters are available for this selection."
            : string.IsNullOrWhiteSpace(TargetParameterSearchText)
                ? "No parameters are available."
                : "No parameters match this search.";

    public void RefreshParameterOptions()
    {
        // Source choices take every coverage entry, each with its disabled reason from the
        // section. Fabrication dimensions sort first, then connector properties, then calculated
        // kinds, then everything else. Within each group, enabled choices come before disabled
        // ones, then display name sorts case-insensitively, then StableKey sorts ordinally as the
        // final tie-breaker so the order is deterministic.
        _sourceChoices = Section.Coverage
            .Select(coverage => new ParameterSyncParameterChoice(
                coverage.Option,
                Section.DescribeUnavailableSource(coverage.Option.Identity)))
            .OrderBy(choice => choice.Option.Identity.Kind switch
            {
                ParameterSyncParameterIdentityKind.FabricationDimension => 0,
                ParameterSyncParameterIdentityKind.ConnectorProperty => 1,
                _ when ParameterSyncParameterOption.IsCalculatedSourceKind(choice.Option.Identity.Kind) => 2,
                _ => 3
            })
            .ThenBy(choice => choice.IsEnabled ? 0 : 1)
            .ThenBy(choice => choice.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(choice => choice.Option.Identity.StableKey, StringComparer.Ordinal)
            .ToArray();

        // Target choices leave out source-only kinds and have no kind groups. Enabled choices come
        // first, then display name, then StableKey.
        _targetChoices = Section.Coverage
            .Where(coverage => !ParameterSyncParameterOption.IsSourceOnlyKind(coverage.Option.Identity.Kind))
            .Select(coverage => new ParameterSyncParameterChoice(
                coverage.Option,
                Section.DescribeUnavailableTarget(coverage.Option.Identity)))
            .OrderBy(choice => choice.IsEnabled ? 0 : 1)
            .ThenBy(choice => choice.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(choice => choice.Option.Identity.StableKey, StringComparer.Ordinal)
            .ToArray();

        // Every call replaces both views, so the filter and grouping must be applied again. Only
        // the source picker groups by SourcePickerGroup. ToList gives each view its own new list.
        SourceParameterOptionsView = new ListCollectionView(_sourceChoices.ToList());
        SourceParameterOptionsView.Filter = FilterSourceParameterOption;
        SourceParameterOptionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ParameterSyncParameterChoice.SourcePickerGroup)));

        TargetParameterOptionsView = new ListCollectionView(_targetChoices.ToList());
        TargetParameterOptionsView.Filter = FilterTargetParameterOption;
        // Refreshing applies the filters and raises the empty-state properties again. Raising the
        // selection display afterwards makes SelectedSourceChoice and SelectedTargetChoice read
        // the newly built lists.
        RefreshSourceParameterOptionsView();
        RefreshTargetParameterOptionsView();
        RaiseSelectionDisplayChanged();
    }

    public void ClearSourceParameterSearch()
    {
        // Clearing goes through the setter, so it also starts the debounced refresh.
        SourceParameterSearchText = string.Empty;
    }

    public void ClearTargetParameterSearch()
    {
        TargetParameterSearchText = string.Empty;
    }

    /// <summary>
    /// Walks the view in its filtered, sorted order and skips disabled choices. It returns null if
    /// no visible choice is enabled.
    /// </summary>
    public ParameterSyncParameterChoice? GetFirstVisibleSourceParameterOption()
        => SourceParameterOptionsView.Cast<object>()
            .OfType<ParameterSyncParameterChoice>()
            .FirstOrDefault(choice => choice.IsEnabled);

    public ParameterSyncParameterChoice? GetFirstVisibleTargetParameterOption()
        => TargetParameterOptionsView.Cast<object>()
            .OfType<ParameterSyncParameterChoice>()
            .FirstOrDefault(choice => choice.IsEnabled);

    /// <summary>
    /// Captures the selections and status fields into a state record. Picker-open flags and search
    /// text are not included.
    /// </summary>
    public ParameterSyncParameterMappingState ToState()
        => new(
            MappingId,
            SelectedSourceParameter,
            SelectedTargetParameter,
            MessageLine,
            IsChangeEnabled,
            IsBusy,
            Issue);

    /// <summary>
    /// Only the message line, change flag and busy flag are captured, so RestoreExecutionState puts
    /// them back without touching the selections or Issue.
    /// </summary>
    public ParameterSyncParameterMappingExecutionState CaptureExecutionState()
        => new(MessageLine, IsChangeEnabled, IsBusy);

    public void RestoreExecutionState(ParameterSyncParameterMappingExecutionState state)
    {
        MessageLine = state.MessageLine;
        IsChangeEnabled = state.IsChangeEnabled;
        IsBusy = state.IsBusy;
    }

    public void Dispose()
    {
        // This guard turns repeat calls into no-ops.
        if (_isDisposed)
            return;
        _isDisposed = true;
        ParameterSyncLifecycle.CancelAndDisposeCts(ref _sourceParameterSearchDebounceCts);
        ParameterSyncLifecycle.CancelAndDisposeCts(ref _targetParameterSearchDebounceCts);
    }

    private static ParameterSyncParameterChoice? FindChoice(
        IReadOnlyList<ParameterSyncParameterChoice> choices,
        ParameterSyncParameterIdentity? selected)
        => selected is null
            ? null
            : choices.FirstOrDefault(choice => string.Equals(
                choice.Option.Identity.StableKey,
                selected.StableKey,
                StringComparison.Ordinal));

    /// <summary>
    /// Raises every property derived from the two selections. Any new property that reads
    /// SelectedSourceParameter or SelectedTargetParameter must be added here, or its bindings go
    /// stale.
    /// </summary>
    private void RaiseSelectionDisplayChanged()
    {
        OnPropertyChanged(nameof(SelectedSourceChoice));
        OnPropertyChanged(nameof(SelectedTargetChoice));
        OnPropertyChanged(nameof(SelectedSourceParameterOption));
        OnPropertyChanged(nameof(SelectedTargetParameterOption));
        OnPropertyChanged(nameof(SourceParameterDisplay));
        OnPropertyChanged(nameof(TargetParameterDisplay));
        OnPropertyChanged(nameof(SourceParameterToolTip));
        OnPropertyChanged(nameof(TargetParameterToolTip));
    }

    private void RefreshSourceParameterOptionsView()
    {
        SourceParameterOptionsView.Refresh();
        OnPropertyChanged(nameof(ShowSourceParameterPickerEmptyState));
        OnPropertyChanged(nameof(SourceParameterPickerEmptyText));
    }

    private void RefreshTargetParameterOptionsView()
    {
        TargetParameterOptionsView.Refresh();
        OnPropertyChanged(nameof(ShowTargetParameterPickerEmptyState));
        OnPropertyChanged(nameof(TargetParameterPickerEmptyText));
    }

    private bool FilterSourceParameterOption(object item)
    {
        // A source choice is hidden when the section reports it as a target parameter. Unlike the
        // target filter, this check passes no MappingId.
        if (item is not ParameterSyncParameterChoice choice)
            return false;
        if (Section.HasTargetParameter(choice.Option.Identity))
            return false;
        return MatchesSearch(SourceParameterSearchText, choice.Option);
    }

    private bool FilterTargetParameterOption(object item)
    {
        if (item is not ParameterSyncParameterChoice choice)
            return false;
        // A target choice is hidden when the section reports it as a source parameter. It is also
        // hidden when the section reports it as a target in the check that is given this row's
        // MappingId.
        if (Section.HasSourceParameter(choice.Option.Identity) ||
            Section.HasTargetParameter(choice.Option.Identity, MappingId))
        {
            return false;
        }
        return MatchesSearch(TargetParameterSearchText, choice.Option);
    }

    /// <summary>
    /// Passes the display name, full display name, description, StableKey and DefinitionName to
    /// MatchesSearchTokens along with the search text.
    /// </summary>
    private static bool MatchesSearch(string searchText, ParameterSyncParameterOption option)
        => ParameterSyncSearchHelper.MatchesSearchTokens(
            searchText,
            option.DisplayName,
            option.FullDisplayName,
            option.Description,
            option.Identity.StableKey,
            option.Identity.DefinitionName);

    private static void ReplaceDebounceCts(ref CancellationTokenSource? field)
    {
        ParameterSyncLifecycle.ReplaceDebounceCts(ref field);
    }
}
