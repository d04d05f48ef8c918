/*
 * Sidebar tree node for one element group. It holds its instance children and the expansion,
 * selection, mapping, issue and unclassified state that views bind to. Each setter uses
 * SetProperty. Only when the value really changed does it also raise notifications for the
 * computed properties built on it. Bound views then see HasIssue, HasStatusIndicator or
 * UnclassifiedLabel update, even though those have no setters.
 */
using System.Collections.ObjectModel;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed class GroupNode : ObservableObject
{
    private bool _isExpanded;
    private bool _isSelected;
    private bool _isUnclassifiedSelected;
    private bool _hasActiveMappings;
    private SidebarIssueSeverity _issueSeverity;
    private int _unclassifiedCount;

    public GroupNode(string name, string displayName)
    {
        Name = name;
        DisplayName = displayName;
        // The collection is created once and the property has no setter, so bindings keep one
        // instance and callers change its contents.
        Instances = new ObservableCollection<InstanceNode>();
    }

    public string Name { get; }

    public string DisplayName { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsUnclassifiedSelected
    {
        get => _isUnclassifiedSelected;
        set => SetProperty(ref _isUnclassifiedSelected, value);
    }

    public bool HasActiveMappings
    {
        get => _hasActiveMappings;
        set
        {
            // HasStatusIndicator reads this flag, so it is announced only when the flag actually
            // flipped.
            if (SetProperty(ref _hasActiveMappings, value)) OnPropertyChanged(nameof(HasStatusIndicator));
        }
    }

    public SidebarIssueSeverity IssueSeverity
    {
        get => _issueSeverity;
        set
        {
            // The four derived flags all read IssueSeverity, so each is announced after a real
            // change.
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

    /// <summary>
    /// The status dot shows for an issue of any severity or for active mappings.
    /// </summary>
    public bool HasStatusIndicator => HasIssue || HasActiveMappings;

    public int UnclassifiedCount
    {
        get => _unclassifiedCount;
        set
        {
            // Both HasUnclassified and the label are built from the count, so both are refreshed
            // together.
            if (SetProperty(ref _unclassifiedCount, value))
            {
                OnPropertyChanged(nameof(HasUnclassified));
                OnPropertyChanged(nameof(UnclassifiedLabel));
            }
        }
    }

    public bool HasUnclassified => UnclassifiedCount > 0;

    /// <summary>
    /// For example, a count of 3 gives "Unclassified (3)".
    /// </summary>
    public string UnclassifiedLabel => $"Unclassified ({UnclassifiedCount})";

    public ObservableCollection<InstanceNode> Instances { get; }
}
