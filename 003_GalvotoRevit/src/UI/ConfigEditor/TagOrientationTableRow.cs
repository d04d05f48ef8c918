using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>One grid row: an instance and its own orientation picker.</summary>
public sealed class TagOrientationTableRow : ObservableObject
{
    private readonly InstanceTagOrientation _saved;
    private InstanceTagOrientation _selected;

    public TagOrientationTableRow(
        ElementGroup group,
        string instanceName,
        bool showGroupHeader,
        InstanceTagOrientation saved)
    {
        Group = group;
        InstanceName = instanceName;
        ShowGroupHeader = showGroupHeader;
        // Selected and the saved value start out equal, so a new row reports no change.
        _saved = saved;
        _selected = saved;
    }

    public ElementGroup Group { get; }

    public string InstanceName { get; }

    /// <summary>True on the first row of each instance group, so the grid can head it.</summary>
    public bool ShowGroupHeader { get; }

    /// <summary>Display name of the group rather than the enum tag.</summary>
    public string GroupLabel => CatalogDisplayNames.ForGroup(Group);

    public string InstanceLabel => CatalogDisplayNames.ForInstance(Group, InstanceName);

    public InstanceTagOrientation Selected
    {
        get => _selected;
        set
        {
            // IsChanged is raised only when the value really changes. That notification drives the
            // bold row style and the view model's dirty check.
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(IsChanged));
            }
        }
    }

    /// <summary>Whether this row holds a value that differs from the saved one.</summary>
    public bool IsChanged => Selected != _saved;
}

/// <summary>One selectable orientation with its user-facing label.</summary>
public sealed record TagOrientationOption(InstanceTagOrientation Value, string Label)
{
    /// <summary>The user-facing words. Default is spelled out rather than left blank.</summary>
    public static IReadOnlyList<TagOrientationOption> All { get; } =
    [
        new(InstanceTagOrientation.Default, "Default"),
        new(InstanceTagOrientation.AlwaysHorizontal, "Always horizontal"),
        new(InstanceTagOrientation.PreferHorizontal, "Prefer horizontal")
    ];
}
