/*
 * Holds one row of a scope picker that pairs a primary option with a secondary option. The
 * constructor copies each option's key, display name and active-view element count text. After
 * construction, only the two check states can change, and each one raises change notification.
 */
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

public sealed class ParameterSyncScopePickerRow : ObservableObject
{
    private bool _isChecked;
    /// <summary>
    /// As a bool?, this can hold null as well as true and false. It starts as false.
    /// </summary>
    private bool? _isPrimaryChecked = false;

    public ParameterSyncScopePickerRow(
        ParameterSyncPrimaryOption primary,
        ParameterSyncSecondaryOption secondary)
    {
        PrimaryKey = primary.Key;
        PrimaryDisplay = primary.DisplayName;
        PrimaryCountDisplay = primary.ActiveViewElementCountDisplay;
        SecondaryKey = secondary.Key;
        SecondaryDisplay = secondary.DisplayName;
        SecondaryCountDisplay = secondary.ActiveViewElementCountDisplay;
    }

    public string PrimaryKey { get; }

    public string PrimaryDisplay { get; }

    public string PrimaryCountDisplay { get; }

    public string SecondaryKey { get; }

    public string SecondaryDisplay { get; }

    public string SecondaryCountDisplay { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public bool? IsPrimaryChecked
    {
        get => _isPrimaryChecked;
        set => SetProperty(ref _isPrimaryChecked, value);
    }
}
