/*
 * Builds one grouped row of the review panel from a `ReviewPanelGroup` and its finding view
 * models. Text shared by all findings moves into the group description, and each finding is told
 * to leave it out. `ReviewFindingRow` wrappers carry indentation and a bottom gap on the group's
 * last row. `RemainingCount` is computed on read, so the owner must call
 * `NotifyResolvedCountsChanged` after findings are resolved to refresh `CountText` and the resolve
 * command.
 */
using System.Windows;
using Galvoto.Compute.Review;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// One grouped Review Items row.
/// </summary>
public sealed class ReviewGroupViewModel : ObservableObject
{
    private readonly Action<ReviewGroupViewModel> _expandedChanged;
    private bool _isExpanded;

    internal ReviewGroupViewModel(
        ReviewPanelGroup group,
        IReadOnlyList<ReviewPanelItemViewModel> findings,
        Action<ReviewGroupViewModel> resolve,
        Func<bool> canResolve,
        Action<ReviewGroupViewModel> expandedChanged)
    {
        _expandedChanged = expandedChanged;
        Heading = group.Heading;
        var firstFinding = findings.FirstOrDefault();
        // With a single finding that has a reason, that reason counts as shared. Metadata is only
        // shared when there are at least two findings.
        var groupsReason = firstFinding is { HasReason: true } &&
            findings.All(row => row.Reason == firstFinding.Reason);
        var groupsMetadata = findings.Count > 1 &&
            firstFinding is { HasMetadata: true } &&
            findings.All(row => row.CompactMetadata == firstFinding.CompactMetadata);
        // A shared reason replaces the group description unless it equals the heading. For
        // example, three findings all reading "Tag overlaps" under the heading "Overlaps" give the
        // description "Tag overlaps".
        Description = groupsReason && firstFinding!.Reason != Heading
            ? firstFinding.Reason
            : group.Description;
        if (groupsMetadata)
        {
            Description += Environment.NewLine + firstFinding!.CompactMetadata;
        }
        // Each finding drops the reason or details that the group row now shows.
        foreach (var finding in findings)
        {
            finding.OmitGroupText(
                sharedReason: groupsReason,
                sharedDetails: groupsMetadata);
        }
        InitiallyExpanded = group.InitiallyExpanded;
        _isExpanded = group.InitiallyExpanded;
        Findings = findings;
        // Every row is indented 16. With three findings, rows 0 and 1 get a bottom margin of 0 and
        // row 2 gets 8.
        Rows = findings
            .Select((finding, index) => new ReviewFindingRow(
                finding,
                inGroup: true,
                endsGroup: index == findings.Count - 1))
            .ToArray();
        // Enabled only while the owner's predicate allows it and at least one finding is
        // unresolved.
        ResolveCommand = new DelegateCommand(
            () => resolve(this),
            () => canResolve() && RemainingCount > 0);
    }

    public string Heading { get; }
    public string Description { get; }
    public bool InitiallyExpanded { get; }
    public IReadOnlyList<ReviewPanelItemViewModel> Findings { get; }

    public bool HasMultipleFindings => Findings.Count > 1;

    public int RemainingCount => Findings.Count(finding => !finding.IsResolved);

    public string CountText => $"{RemainingCount} of {Findings.Count} to review";

    public DelegateCommand ResolveCommand { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The owner is told only when `SetProperty` reports an actual change.
            if (SetProperty(ref _isExpanded, value))
            {
                _expandedChanged(this);
            }
        }
    }

    internal IReadOnlyList<ReviewFindingRow> Rows { get; }

    internal void NotifyResolvedCountsChanged()
    {
        OnPropertyChanged(nameof(CountText));
        ResolveCommand.RaiseCanExecuteChanged();
    }
}

public sealed class ReviewFindingRow
{
    internal ReviewFindingRow(
        ReviewPanelItemViewModel entry,
        bool inGroup,
        bool endsGroup)
    {
        Entry = entry;
        Margin = inGroup
            ? new Thickness(16, 0, 0, endsGroup ? 8 : 0)
            : new Thickness(0);
    }

    public ReviewPanelItemViewModel Entry { get; }

    public Thickness Margin { get; }
}
