/*
 * Sidebar node for one instance inside a group. It follows GroupNode's selection, mapping and
 * issue-severity pattern but has no expansion, children or unclassified count. Its derived flags
 * are announced only when the underlying value actually changes.
 */
namespace Galvoto.Revit.UI.ConfigEditor;

public sealed class InstanceNode : ObservableObject
{
    private bool _isSelected;
    private bool _hasActiveMappings;
    private SidebarIssueSeverity _issueSeverity;

    public InstanceNode(string name, string displayName, GroupNode parentGroup)
    {
        Name = name;
        DisplayName = displayName;
        // The back-reference to the owning group is set once here and can't change later.
        ParentGroup = parentGroup;
    }

    public string Name { get; }

    public string DisplayName { get; }

    public GroupNode ParentGroup { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool HasActiveMappings
    {
        get => _hasActiveMappings;
        set
        {
            if (SetProperty(ref _hasActiveMappings, value)) OnPropertyChanged(nameof(HasStatusIndicator));
        }
    }

    public SidebarIssueSeverity IssueSeverity
    {
        get => _issueSeverity;
        set
        {
            // HasIssue, HasBlockingIssue, HasWarningIssue and HasStatusIndicator all derive from
            // the severity, so each is announced when it changes.
            if (SetProperty(ref _issueSeverity, value))
            {
                OnPropertyChanged(nameof(HasIssue));
                OnPropertyChanged(nameof(HasBlockingIssue));
                OnPropertyChanged(nameof(HasWarningIssue));
                OnPropertyChanged(nameof(HasStatusIndicator));
            }
        }
    }

    public bool HasIssue => IssueSeverity != SidebarIssueSeverity.None;

    public bool HasBlockingIssue => IssueSeverity == SidebarIssueSeverity.Blocking;

    public bool HasWarningIssue => IssueSeverity == SidebarIssueSeverity.Warning;

    public bool HasStatusIndicator => HasIssue || HasActiveMappings;
}
