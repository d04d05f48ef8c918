/*
 * Builds the review panel from a ReviewPanelContent: one item view model per content item,
 * optional groups whose findings may merge several items into one card, and a flat Rows list of
 * the panel itself, group headers and the rows of expanded groups. Resolving a card, a group or
 * everything gathers the unresolved items behind it. It asks the navigator to remove only the
 * Revit markers that no other unresolved item still uses. After success, or when no marker needs
 * removing, it marks the items resolved, refreshes counts and saves the flags. While a removal is
 * pending, further resolves and closing are blocked. Navigation replies become status text, and
 * failure text also opens an error popup.
 */
namespace Galvoto.Revit.UI.TaggingReview;

using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using Galvoto.Compute.Logging;
using Galvoto.Compute.Review;

using Wpf.Ui.Controls;

/// <summary>Outcome of removing review markers in Revit.</summary>
/// <remarks>
/// The result is applied once per batch. This keeps the card, group state, button state, and
/// saved file together instead of making each row guess whether the marker resolve worked.
/// </remarks>
public sealed record ReviewResolvedStateResult(bool Succeeded, string Message)
{
    /// <summary>
    /// The factories fix Succeeded, so callers pass only the message.
    /// </summary>
    public static ReviewResolvedStateResult Success(string message) => new(true, message);
    public static ReviewResolvedStateResult Failure(string message) => new(false, message);
}

/// <summary>Read-only data and actions behind the Revit companion review panel.</summary>
public sealed class ReviewPanelViewModel : ObservableObject, IDisposable
{
    private readonly ITaggingReviewNavigator _navigator;
    private readonly DelegateCommand _closeCommand;
    private readonly DelegateCommand _resolveAllCommand;
    private readonly Action<IReadOnlyList<bool>>? _saveResolved;
    /// <summary>
    /// True from the marker-removal request until its callback runs; CanResolve and the close
    /// command both check it.
    /// </summary>
    private bool _resolvePending;
    private bool _isDisposed;
    private bool _isBreakdownExpanded;
    /// <summary>
    /// Maps each combined card made by BuildDisplayRow to the item view models it stands for,
    /// display item first; single-item cards are not stored here.
    /// </summary>
    private readonly Dictionary<ReviewPanelItemViewModel, ReviewPanelItemViewModel[]> _groupedFindings = new();
    private string _statusMessage = string.Empty;

    public ReviewPanelViewModel(
        ReviewPanelContent content,
        ITaggingReviewNavigator navigator,
        TaggingReviewRunState? tagging,
        Action<IReadOnlyList<bool>>? saveResolved = null)
    {
        this._saveResolved = saveResolved;
        this.Content = content ?? throw new ArgumentNullException(nameof(content));
        this._navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        this.Tagging = tagging is null
            ? null
            : new TaggingReviewExtrasViewModel(
                tagging,
                message =>
                {
                    this.StatusMessage = message;
                },
                this.SaveCurrentState);
        this.StatusMessage =
            content.Items.Count == 0
                ? "No items need review."
                : "Go to a finding to inspect it in Revit.";
        // The first breakdown column is the label column, so Skip(1) leaves the value columns;
        // with no columns both are empty.
        this.BreakdownValueColumns = content.Breakdown.Columns.Skip(1).ToArray();
        // ReviewEntries keeps content order, and SaveCurrentState writes its bool array in that
        // same order.
        this.ReviewEntries = new ObservableCollection<ReviewPanelItemViewModel>(
            content.Items.Select(item => new ReviewPanelItemViewModel(
                item,
                this.ResolveEntry,
                this.GoToItem,
                this.CanResolve)));
        // Order matters: CreateGroups looks items up in ReviewEntries by id, and CreateRows reads
        // Groups and their expansion.
        this.Groups = this.CreateGroups(content.Groups);
        this.Rows = this.CreateRows();
        this.ToggleBreakdownCommand = new DelegateCommand(() => this.IsBreakdownExpanded = !this.IsBreakdownExpanded);
        // Closing is blocked while a marker removal is pending or Tagging reports feedback is
        // saving.
        this._closeCommand = new DelegateCommand(
            () => this.RequestClose?.Invoke(),
            () => !this.IsResolvePending && this.Tagging?.IsFeedbackSaving != true);
        this._resolveAllCommand = new DelegateCommand(this.ResolveAll, () => this.CanResolve() && this.HasUnresolvedItems);
        if (this.Tagging is not null)
        {
            // The close command depends on Tagging's saving flag, so its changes re-query
            // CanExecute; Dispose removes this handler.
            this.Tagging.FeedbackSavingChanged += this._closeCommand.RaiseCanExecuteChanged;
        }
    }

    public event Action? RequestClose;

    public ReviewPanelContent Content { get; }
    public TaggingReviewExtrasViewModel? Tagging { get; }
    public bool HasTagging => this.Tagging is not null;
    public string WindowTitle => this.Content.WindowTitle;
    public string HeadingText => this.Content.Heading;
    public string SummaryText => this.Content.Summary;
    public string BreakdownLabelColumn =>
        this.Content.Breakdown.Columns.Count > 0 ? this.Content.Breakdown.Columns[0] : string.Empty;
    public IReadOnlyList<string> BreakdownValueColumns { get; }
    public int BreakdownValueColumnCount => this.BreakdownValueColumns.Count;
    public IReadOnlyList<ReviewPanelTableRow> BreakdownRows => this.Content.Breakdown.Rows;
    public string EmptyReviewHeadingText => this.Content.Empty.Heading;
    public string EmptyReviewDescriptionText => this.Content.Empty.Description;
    public bool ShowEmptySuccessIcon => this.Content.Empty.ShowSuccessIcon;
    public ObservableCollection<ReviewPanelItemViewModel> ReviewEntries { get; }
    public IReadOnlyList<ReviewGroupViewModel> Groups { get; }
    public ObservableCollection<object> Rows { get; }
    public bool HasGroups => this.Groups.Count > 0;
    public bool HasFlatReviewEntries => this.HasReviewEntries && !this.HasGroups;
    public ICommand CloseCommand => this._closeCommand;
    internal bool IsResolvePending => this._resolvePending;
    /// <summary>Marks every finding reviewed.</summary>
    public ICommand ResolveAllCommand => this._resolveAllCommand;
    public bool HasReviewEntries => this.ReviewEntries.Count > 0;
    public bool HasNoReviewEntries => !this.HasReviewEntries;

    /// <summary>
    /// With groups, counts come from group findings, so a combined card counts once and items in no
    /// group are not counted; without groups every entry counts.
    /// </summary>
    private IEnumerable<ReviewPanelItemViewModel> VisibleFindings =>
        this.HasGroups
            ? this.Groups.SelectMany(group => group.Findings)
            : this.ReviewEntries;

    public int TotalReviewCount => this.VisibleFindings.Count();
    public int UnresolvedCount => this.VisibleFindings.Count(entry => !entry.IsResolved);
    /// <summary>Whether reachable findings remain.</summary>
    public bool HasUnresolvedItems => this.UnresolvedCount > 0;
    public string ReviewHeading =>
        this.HasUnresolvedItems
            ? "Needs review"
            : "All findings reviewed";
    /// <summary>
    /// For example, with 5 visible findings and 2 resolved, this reads "3 of 5 to review".
    /// </summary>
    public string ReviewCountText => $"{this.UnresolvedCount} of {this.TotalReviewCount} to review";
    public int ResolvedCount => this.TotalReviewCount - this.UnresolvedCount;

    public bool IsBreakdownExpanded
    {
        get => this._isBreakdownExpanded;
        set
        {
            if (!this.SetProperty(ref this._isBreakdownExpanded, value))
                return;

            this.OnPropertyChanged(nameof(this.BreakdownToggleIcon));
        }
    }
    public SymbolRegular BreakdownToggleIcon => this.IsBreakdownExpanded
        ? SymbolRegular.ChevronUp24
        : SymbolRegular.ChevronDown24;
    public ICommand ToggleBreakdownCommand { get; }
    public string StatusMessage
    {
        get => this._statusMessage;
        private set => this.SetProperty(ref this._statusMessage, value);
    }

    private ReviewGroupViewModel[] CreateGroups(IReadOnlyList<ReviewPanelGroup> groups)
    {
        if (groups.Count == 0)
            return Array.Empty<ReviewGroupViewModel>();

        // ToDictionary throws on duplicate item ids, and BuildDisplayRow's indexer throws for any
        // finding id missing from the content.
        var rowsById = this.ReviewEntries.ToDictionary(row => row.Item.Id, StringComparer.Ordinal);
        return groups.Select(
            group => new ReviewGroupViewModel(
                group,
                group.Findings.Select(finding => this.BuildDisplayRow(finding, rowsById)).ToArray(),
                this.ResolveGroup,
                this.CanResolve,
                this.OnGroupExpandedChanged))
            .ToArray();
    }

    private ObservableCollection<object> CreateRows()
    {
        // The panel view model is always the first row, even when there are no entries.
        var rows = new List<object> { this };
        if (!this.HasReviewEntries)
            return new ObservableCollection<object>(rows);

        if (!this.HasGroups)
        {
            rows.AddRange(this.ReviewEntries.Select(entry => new ReviewFindingRow(entry, inGroup: false, endsGroup: false)));
            return new ObservableCollection<object>(rows);
        }

        foreach (var group in this.Groups)
        {
            rows.Add(group);
            // A collapsed group contributes only its header row; OnGroupExpandedChanged adds or
            // removes its rows later.
            if (group.IsExpanded)
                rows.AddRange(group.Rows);
        }

        return new ObservableCollection<object>(rows);
    }

    /// <summary>
    /// Keeps Rows in step with a group's expansion. Expanding inserts its rows directly after the
    /// header, and collapsing removes the same number from that spot. Example: with the header at
    /// index 4 and 3 rows, expanding inserts at 5, 6 and 7, and collapsing removes index 5 three
    /// times.
    /// </summary>
    private void OnGroupExpandedChanged(ReviewGroupViewModel group)
    {
        var index = this.Rows.IndexOf(group);
        // A group that is not in Rows is ignored.
        if (index < 0)
            return;

        if (group.IsExpanded)
        {
            for (var i = 0; i < group.Rows.Count; i++)
                this.Rows.Insert(index + 1 + i, group.Rows[i]);
            return;
        }

        for (var i = group.Rows.Count; i > 0; i--)
            this.Rows.RemoveAt(index + 1);
    }

    private ReviewPanelItemViewModel BuildDisplayRow(
        ReviewPanelFinding finding,
        IReadOnlyDictionary<string, ReviewPanelItemViewModel> rowsById)
    {
        var displayRow = rowsById[finding.DisplayItemId];
        if (finding.AdditionalItemIds.Count == 0)
            return displayRow;

        // A finding that covers several items gets a new combined card that is resolved only when
        // every stored item is resolved. Example: display item A plus B and C, where only A is
        // resolved, gives an unresolved card; resolving it resolves A, B and C through SavedRows.
        var savedRows = new List<ReviewPanelItemViewModel> { displayRow };
        savedRows.AddRange(finding.AdditionalItemIds.Select(id => rowsById[id]));
        var saved = savedRows.ToArray();
        var combined = new ReviewPanelItemViewModel(
            displayRow.Item with { IsResolved = saved.All(row => row.IsResolved) },
            this.ResolveEntry,
            this.GoToItem,
            this.CanResolve);
        this._groupedFindings.Add(combined, saved);
        return combined;
    }

    /// <summary>
    /// Expands a combined card to its stored items; any other card stands only for itself.
    /// </summary>
    private IEnumerable<ReviewPanelItemViewModel> SavedRows(ReviewPanelItemViewModel entry) =>
        this._groupedFindings.TryGetValue(entry, out var saved) ? saved : new[] { entry };

    private void ResolveEntry(ReviewPanelItemViewModel entry)
        => this.Resolve(this.SavedRows(entry), $"Marked {entry.Item.Name} reviewed.");

    private void ResolveGroup(ReviewGroupViewModel group)
        => this.Resolve(
            group.Findings.SelectMany(this.SavedRows),
            $"Marked {group.Heading} reviewed.");

    /// <summary>
    /// Uses ReviewEntries rather than visible findings, so items outside any group are resolved
    /// too.
    /// </summary>
    private void ResolveAll() => this.Resolve(this.ReviewEntries, "Marked all findings reviewed.");

    private bool CanResolve() => !this._isDisposed && !this.IsResolvePending;

    private void Resolve(IEnumerable<ReviewPanelItemViewModel> rows, string statusMessage)
    {
        if (!this.CanResolve())
            return;

        // Only unresolved items are kept, and the set removes duplicates when a group's findings
        // share items.
        var entries = rows.Where(row => !row.IsResolved).ToHashSet();
        if (entries.Count == 0)
            return;

        // Other hidden unresolved rows may still need the same Revit marker, so removing it
        // here would undo an item the user has not reviewed. Only markers unused by every
        // remaining unresolved row are removed.
        var stillNeeded = this.ReviewEntries
            .Where(entry => !entry.IsResolved && !entries.Contains(entry))
            .Select(entry => entry.Item.MarkerElementId)
            .ToHashSet();
        // OfType<long> keeps only non-null ids, and Distinct merges markers shared by several
        // items. Example: A and B use marker 10, C has none, and stillNeeded is {20}, so only 10
        // is sent.
        var markers = entries
            .Select(entry => entry.Item.MarkerElementId)
            .Where(id => !stillNeeded.Contains(id))
            .OfType<long>()
            .Distinct()
            .ToList();
        // With no marker to remove, the items are resolved at once with no Revit round trip.
        if (markers.Count == 0)
        {
            ApplyResolved();
            return;
        }

        // Set before the request, and followed by a notice, so the resolve and close buttons
        // disable during the round trip.
        this._resolvePending = true;
        this.StatusMessage = "Removing review markers…";
        this.NotifyResolvedCountsChanged();
        this._navigator.RequestResolve(
            markers,
            result =>
            {
                // A callback that arrives after Dispose changes nothing.
                if (this._isDisposed)
                    return;

                this._resolvePending = false;
                if (result.Succeeded)
                    ApplyResolved();
                else
                {
                    // On failure the items stay unresolved; this notice re-enables the buttons now
                    // that pending is cleared.
                    this.NotifyResolvedCountsChanged();
                    this.StatusMessage = result.Message;
                    this.ShowFailurePopup(result.Message);
                }
            }
        );

        // Runs either straight away or inside the navigator callback, and uses the captured
        // entries and statusMessage in both cases.
        void ApplyResolved()
        {
            foreach (var entry in entries)
            {
                entry.MarkResolved();
            }

            this.StatusMessage = statusMessage;
            this.NotifyResolvedCountsChanged();
            this.SaveCurrentState();
        }
    }

    private void NotifyResolvedCountsChanged()
    {
        // Combined cards are not resolved directly, so their state is recomputed here from the
        // items they stand for.
        foreach (var (group, saved) in this._groupedFindings)
        {
            if (saved.All(row => row.IsResolved))
                group.MarkResolved();
            else
                group.RestoreUnresolved();
        }

        foreach (var entry in this.VisibleFindings)
        {
            entry.ResolveCommand.RaiseCanExecuteChanged();
        }

        foreach (var group in this.Groups)
        {
            group.NotifyResolvedCountsChanged();
        }

        this.OnPropertyChanged(nameof(this.ResolvedCount));
        this.OnPropertyChanged(nameof(this.UnresolvedCount));
        this.OnPropertyChanged(nameof(this.HasUnresolvedItems));
        this.OnPropertyChanged(nameof(this.ReviewHeading));
        this.OnPropertyChanged(nameof(this.ReviewCountText));
        this._resolveAllCommand.RaiseCanExecuteChanged();
        this._closeCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The status text depends on the target. With no tag id it names the host when tagging is
    /// present, otherwise the item name. A tag without a leader names the host and the tag, and a
    /// leadered tag adds the leadered tag. The navigator's reply then replaces this text through
    /// UpdateStatusMessage.
    /// </summary>
    private void GoToItem(ReviewPanelItemViewModel entry)
    {
        var target = entry.Item.Target;
        string message;
        if (!target.TagElementId.HasValue)
        {
            message = this.HasTagging
                ? $"Navigating to host {target.HostElementId}..."
                : $"Navigating to {entry.Item.Name}...";
        }
        else if (!target.HasLeaderedTag)
        {
            message = $"Navigating to host {target.HostElementId} and tag {target.TagElementId.Value}...";
        }
        else
        {
            message = $"Navigating to host {target.HostElementId}, tag {target.TagElementId.Value}, and the leadered tag...";
        }

        this.StatusMessage = message;
        this._navigator.RequestNavigateTo(target, this.UpdateStatusMessage);
    }

    private void UpdateStatusMessage(string message)
    {
        this.StatusMessage = message;
        this.ShowPopupForFailureIfNeeded(message);
    }

    /// <summary>
    /// Failure is detected by case-insensitive phrase matches in the navigator's message; a message
    /// without any of these phrases shows no popup.
    /// </summary>
    private static bool IsFailureMessage(string message) =>
        !string.IsNullOrWhiteSpace(message) &&
        (message.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("not active yet", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("no review session", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("Switch back to that document", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("no active Revit document", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("no longer exists", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("not a valid edit target", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("cannot be activated", StringComparison.OrdinalIgnoreCase) ||
         message.Contains("Revit rejected", StringComparison.OrdinalIgnoreCase));

    private void ShowPopupForFailureIfNeeded(string message)
    {
        if (!IsFailureMessage(message))
            return;

        this.ShowFailurePopup(message);
    }

    /// <summary>
    /// The popup title depends on whether tagging is present, otherwise the content's window title.
    /// </summary>
    private void ShowFailurePopup(string message) =>
        UserErrorPresenter.ShowError(
            message,
            this.HasTagging ? "Galvoto Review Tags" : $"Galvoto {this.Content.WindowTitle}");

    /// <summary>
    /// Repeat calls do nothing. The flag is set first so CanResolve and late callbacks stop, and
    /// state is saved before the navigator is disposed.
    /// </summary>
    public void Dispose()
    {
        if (this._isDisposed)
            return;

        this._isDisposed = true;
        this.SaveCurrentState();
        if (this.Tagging is not null)
        {
            this.Tagging.FeedbackSavingChanged -= this._closeCommand.RaiseCanExecuteChanged;
        }

        this._navigator.Dispose();
    }

    private void SaveCurrentState()
    {
        // With neither Tagging nor a save callback there is nowhere to save; when Tagging is
        // present it is used instead of the callback.
        if (this.Tagging is null && this._saveResolved is null)
            return;

        try
        {
            // The panel is rebuilt from current Revit markers next time. Saving the checked
            // state separately is what makes reviewed rows survive Revit restarts.
            var resolved = this.ReviewEntries.Select(entry => entry.IsResolved).ToArray();
            if (this.Tagging is not null)
            {
                this.Tagging.Save(resolved);
            }
            else
            {
                this._saveResolved?.Invoke(resolved);
            }
        }
        catch (Exception exception)
        {
            // Save failures are logged through Trail and then swallowed, so Dispose and resolving
            // still finish.
            Trail.Fail("TaggingReview.SaveSessionState", exception);
        }
    }
}
