/*
 * Holds the configuration editor's list of issues for display and sends each issue's fix action to
 * a navigation callback. ReplaceIssues rebuilds the rows from ConfigEditorIssue records and wires
 * each row's FixCommand back to FixIssue. FixIssue passes the row's target to the callback given
 * at construction. The count and flag properties are computed from Issues on every read, so
 * ReplaceIssues raises change notifications for them after rebuilding.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Galvoto.Revit.UI.ConfigEditor
{
    public sealed class IssuesViewModel : ObservableObject
    {
        private readonly Action<ConfigEditorIssueTarget> _navigateToTarget;

        public IssuesViewModel(Action<ConfigEditorIssueTarget> navigateToTarget)
        {
            _navigateToTarget = navigateToTarget ?? throw new ArgumentNullException(nameof(navigateToTarget));
            Issues = new ObservableCollection<IssueRowViewModel>();
        }

        public ObservableCollection<IssueRowViewModel> Issues { get; }

        public int BlockingCount => Issues.Count(issue => issue.Severity == ConfigIssueSeverity.Blocking);

        public int WarningCount => Issues.Count(issue => issue.Severity == ConfigIssueSeverity.Warning);

        public bool HasBlockingIssues => BlockingCount > 0;

        public bool HasWarnings => WarningCount > 0;

        /// <summary>
        /// Blocking issues take precedence in the summary: 2 blocking and 3 warnings reads "2
        /// blocking", while 0 blocking and 3 warnings reads "3 warning".
        /// </summary>
        public string IssueSummaryText => HasBlockingIssues
            ? $"{BlockingCount} blocking"
            : $"{WarningCount} warning";

        public string IssueCountText => Issues.Count.ToString(CultureInfo.InvariantCulture);

        public bool HasIssueCount => Issues.Count > 0;

        public bool HasIssues => Issues.Count > 0;

        public bool HasNoIssues => !HasIssues;

        public void ReplaceIssues(System.Collections.Generic.IEnumerable<ConfigEditorIssue> issues)
        {
            // Clears before adding, so the collection raises a reset and then one add per issue; a
            // null argument throws only after the existing rows are gone.
            Issues.Clear();
            foreach (var issue in issues)
            {
                Issues.Add(new IssueRowViewModel(
                    issue.Title,
                    issue.Description,
                    issue.Target,
                    issue.Severity,
                    FixIssue));
            }

            // These properties are computed rather than stored, so bindings refresh only when
            // notified here; any new derived property must be added to this list.
            OnPropertyChanged(nameof(BlockingCount));
            OnPropertyChanged(nameof(WarningCount));
            OnPropertyChanged(nameof(HasBlockingIssues));
            OnPropertyChanged(nameof(HasWarnings));
            OnPropertyChanged(nameof(IssueSummaryText));
            OnPropertyChanged(nameof(IssueCountText));
            OnPropertyChanged(nameof(HasIssueCount));
            OnPropertyChanged(nameof(HasIssues));
            OnPropertyChanged(nameof(HasNoIssues));
        }

        /// <summary>
        /// Invoked through each row's FixCommand; it only forwards the row's target and leaves
        /// selecting the page or element to the navigation callback.
        /// </summary>
        private void FixIssue(IssueRowViewModel issue)
        {
            _navigateToTarget(issue.Target);
        }
    }

    public sealed record ConfigEditorIssueTarget(
        string Page,
        string? ElementGroup = null,
        string? InstanceName = null,
        string? ContentType = null,
        string? FieldName = null,
        string? SelectorId = null,
        string? BindingId = null)
    {
        /// <summary>
        /// Equivalent to calling the primary constructor with only Page, since all other parameters
        /// already default to null.
        /// </summary>
        public static ConfigEditorIssueTarget PageOnly(string page)
            => new(page, null, null, null, null, null, null);
    }

    public sealed record ConfigEditorIssue(
        string Title,
        string Description,
        ConfigEditorIssueTarget Target,
        ConfigIssueSeverity Severity = ConfigIssueSeverity.Blocking)
    {
        /// <summary>
        /// Convenience constructor that targets a page only; its issues are always Blocking.
        /// </summary>
        public ConfigEditorIssue(string title, string description, string targetPage)
            : this(title, description, ConfigEditorIssueTarget.PageOnly(targetPage), ConfigIssueSeverity.Blocking)
        {
        }

        public string TargetPage => Target.Page;
    }

    public sealed class IssueRowViewModel : ObservableObject
    {
        private readonly Action<IssueRowViewModel> _fixIssue;

        public IssueRowViewModel(
            string title,
            string description,
            ConfigEditorIssueTarget target,
            ConfigIssueSeverity severity,
            Action<IssueRowViewModel> fixIssue)
        {
            Title = title;
            Description = description;
            Target = target ?? throw new ArgumentNullException(nameof(target));
            Severity = severity;
            _fixIssue = fixIssue ?? throw new ArgumentNullException(nameof(fixIssue));
            // The lambda captures this, so running the command hands the owning row back to the
            // parent's FixIssue.
            FixCommand = new DelegateCommand(() => _fixIssue(this), null);
        }

        public string Title { get; }

        public string Description { get; }

        public string TargetPage => Target.Page;

        public ConfigEditorIssueTarget Target { get; }

        public ConfigIssueSeverity Severity { get; }

        /// <summary>
        /// Any severity other than Warning is shown as "Blocking".
        /// </summary>
        public string SeverityText => Severity == ConfigIssueSeverity.Warning ? "Warning" : "Blocking";

        public bool IsWarning => Severity == ConfigIssueSeverity.Warning;

        public ICommand FixCommand { get; }
    }
}
