/*
 * Holds one selectable family/type entry for a picker, with its placed-element counts, display
 * strings and a few UI flags that can change. The constructor works out every display and search
 * value once from its arguments. After that only Note, IsCurrent, IsFamilyAllChecked and the
 * picker count can change, and each raises change notifications. Missing entries blank out both
 * count displays.
 */
using System.Windows.Media;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed class ElementFamilyTypeOptionViewModel : ObservableObject
{
    public ElementFamilyTypeOptionViewModel(
        string familyName,
        string typeName,
        string? displayTypeName = null,
        int placedElementCount = 0,
        int familyPlacedElementCount = 0,
        bool isMissing = false,
        string? groupName = null,
        string? groupDisplayName = null)
    {
        FamilyName = familyName;
        TypeName = typeName;
        // A blank or whitespace display name falls back to the raw type name, so DisplayTypeName
        // is blank only when typeName is.
        DisplayTypeName = string.IsNullOrWhiteSpace(displayTypeName) ? typeName : displayTypeName;
        PlacedElementCount = placedElementCount;
        FamilyPlacedElementCount = familyPlacedElementCount;
        // The picker count starts equal to the family count but can be overwritten later through
        // its setter. FamilyPlacedElementCount and HasPlacedElements keep the value given at
        // construction.
        _pickerFamilyPlacedElementCount = familyPlacedElementCount;
        IsMissing = isMissing;
        GroupName = groupName;
        // Groups by family alone when there is no group display name; otherwise group "Pipes" and
        // family "Valve" give "Pipes · Valve".
        PickerGroupKey = string.IsNullOrWhiteSpace(groupDisplayName)
            ? familyName
            : $"{groupDisplayName} · {familyName}";
        // Built after TypeName and DisplayTypeName are assigned because DisplayName reads them. A
        // null group name interpolates as empty, which leaves a leading space.
        SearchText = $"{groupDisplayName} {FamilyName} {TypeName} {DisplayName}";
    }

    private string _note = string.Empty;

    public string? GroupName { get; }

    public string PickerGroupKey { get; }

    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }

    public string FamilyName { get; }

    public string TypeName { get; }

    public string DisplayTypeName { get; }

    public int PlacedElementCount { get; }

    public int FamilyPlacedElementCount { get; }

    private int _pickerFamilyPlacedElementCount;

    /// <summary>Family-wide placed count shown in the picker.</summary>
    public int PickerFamilyPlacedElementCount
    {
        get => _pickerFamilyPlacedElementCount;
        set
        {
            if (SetProperty(ref _pickerFamilyPlacedElementCount, value))
                OnPropertyChanged(nameof(PickerFamilyPlacedElementCountDisplay));
        }
    }

    public bool IsMissing { get; }

    public bool HideSelectedPill => true;

    public bool HasPlacedElements => FamilyPlacedElementCount > 0;

    public string PickerFamilyPlacedElementCountDisplay
        => IsMissing ? string.Empty : $"{PickerFamilyPlacedElementCount} in view";

    public string PlacedElementCountDisplay
        => IsMissing ? string.Empty : PlacedElementCount.ToString(System.Globalization.CultureInfo.CurrentCulture);

    public string DisplayName
        => TypeName == "*" ? "All" : DisplayTypeName;

    public string FamilyAndTypeDisplay => $"{FamilyName} / {DisplayName}";

    public string SearchText { get; }

    private bool _isCurrent;

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }

    public Previews.PreviewPictureSlot<ImageSource?>? FamilyPicture { get; init; }

    private bool? _isFamilyAllChecked;

    public bool? IsFamilyAllChecked
    {
        get => _isFamilyAllChecked;
        set => SetProperty(ref _isFamilyAllChecked, value);
    }
}
