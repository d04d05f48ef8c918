/*
 * Records carry saved tag-binding data, per content type and per card, and TagBindingCardViewModel
 * groups the content types that share one binding into a single editor card. The card works out
 * which trigger-setting fields to show, and their values, placeholders and captions, from its
 * ContentTypes collection and from whether its parent family supports pipe flow. Every derived
 * property is computed on read, so nothing is cached. After the collection or a content type's
 * state changes, callers must call ReplaceContentTypes, NotifyLayoutStateChanged or
 * NotifyFieldStatusChanged, or bound views keep stale values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed record EditorContentBinding(
    string ContentType,
    string PhysicalBindingId,
    IReadOnlyList<string> CoveredContentTypes,
    string TagFamilyName,
    string TagFamilyTypeName,
    DuctAtomicTriggerSettingsJson TriggerSettings,
    bool? IsEnabled)
{
    /// <summary>
    /// A null IsEnabled counts as enabled, so only an explicit false makes the binding inactive.
    /// </summary>
    public bool IsActive => IsEnabled != false;
}

public sealed record EditorCardContent(
    string ContentType,
    DuctAtomicTriggerSettingsJson TriggerSettings);

public sealed record EditorBindingCard(
    string BindingId,
    string TagFamilyName,
    string TagFamilyTypeName,
    bool? IsEnabled,
    IReadOnlyList<EditorCardContent> ContentTypes)
{
    public bool AllowIncompleteTag { get; init; }
}

public sealed class TagBindingCardViewModel : ObservableObject
{
    private bool _isDragTarget;
    private bool _isSplitTarget;

    public TagBindingCardViewModel(
        FamilyViewModel parentFamily,
        string? bindingId)
    {
        ParentFamily = parentFamily;
        // A null BindingId marks a card with no saved binding, which is what HasSavedBinding
        // reports.
        BindingId = bindingId;
    }

    public FamilyViewModel ParentFamily { get; }

    public string? BindingId { get; }

    public int CardIndex { get; set; }

    public ObservableCollection<ContentTypeViewModel> ContentTypes { get; } = [];

    /// <summary>
    /// This throws on an empty collection, so it must not be read before the card holds at least
    /// one content type.
    /// </summary>
    public ContentTypeViewModel RepresentativeContentType => ContentTypes[0];

    public bool HasMultipleContentTypes => ContentTypes.Count > 1;

    public bool HasSavedBinding => BindingId != null;

    public bool AllowIncompleteTag { get; init; }

    public bool HasVisibleBindingOptions => HasSavedBinding || HasVisibleBindingTriggerSettings;

    private bool HasVisibleBindingTriggerSettings =>
        ContentTypes.Any(contentType => contentType.ShowBindingTriggerSettings);

    /// <summary>
    /// Frequency is hidden for pipe families, for any card holding TopExtension or BottomExtension,
    /// and when an enabled slope content type is present. For example, a duct card with a visible
    /// length type and an enabled slope type shows no frequency.
    /// </summary>
    public bool ShowFrequency =>
        HasVisibleBindingTriggerSettings &&
        !ParentFamily.SupportsPipeFlow &&
        !ContentTypes.Any(ct => ct.Name == "TopExtension" ||
            ct.Name == "BottomExtension") &&
        !ContentTypes.Any(ct => ct.IsSlopeContentType && ct.IsEnabled);

    /// <summary>
    /// A slope content type only counts here on pipe-flow families. On duct families, at least one
    /// non-slope type showing trigger settings is needed.
    /// </summary>
    public bool ShowMinimumLength =>
        ContentTypes.Any(ct => ct.ShowBindingTriggerSettings &&
            (ParentFamily.SupportsPipeFlow || !ct.IsSlopeContentType));

    public bool ShowDefaultLengthToSkip =>
        HasVisibleBindingTriggerSettings &&
        ContentTypes.Any(contentType => contentType.IsLengthContentType && contentType.IsEnabled);

    public bool ShowDefaultSlope =>
        HasVisibleBindingTriggerSettings &&
        ContentTypes.Any(contentType => contentType.IsSlopeContentType && contentType.IsEnabled);

    /// <summary>
    /// The card-level frequency and minimum length are read from this first visible content type
    /// only, and values on later content types are not shown.
    /// </summary>
    public ContentTypeViewModel? TriggerSettingsSource =>
        ContentTypes.FirstOrDefault(contentType => contentType.ShowBindingTriggerSettings);

    public double? FrequencyValue => TriggerSettingsSource?.FrequencyValue;

    public double? MinimumLengthValue => TriggerSettingsSource?.MinimumLengthValue;

    /// <summary>
    /// Unlike frequency, these values come from the first length or slope content type, whether or
    /// not it shows trigger settings or is enabled.
    /// </summary>
    public double? DefaultLengthToSkipValue =>
        ContentTypes.FirstOrDefault(contentType => contentType.IsLengthContentType)?
            .DefaultLengthToSkipValue;

    public double? DefaultSlopeValue =>
        ContentTypes.FirstOrDefault(contentType => contentType.IsSlopeContentType)?
            .DefaultSlopeValue;

    public string FrequencyPlaceholder =>
        CombinedBindingTriggerSettings.FrequencyPlaceholder(ContentTypes.Select(contentType => contentType.Name));

    /// <summary>
    /// Extension content types state a 1 mm default, and every other card states that there is no
    /// minimum.
    /// </summary>
    public string MinimumLengthPlaceholder =>
        ContentTypes.Any(ct => ct.Name is "TopExtension" or "BottomExtension")
            ? "Default = 1 mm"
            : "Default = none";

    public string MinimumLengthCaption =>
        ContentTypes.Any(ct => ct.Name is "TopExtension" or "BottomExtension")
            ? "Do not place this content when the extension is at or below this length."
            : ParentFamily.SupportsPipeFlow
                ? "Do not tag pipes at or below this length, measured in the model, in mm. Blank or 0 means no minimum."
                : "Do not tag ducts at or below this length, measured in the model, in mm. Blank or 0 means no minimum.";

    public string DefaultLengthToSkipPlaceholder => "Default = none";

    public string DefaultSlopePlaceholder => "Default = 0%";

    /// <summary>
    /// Duplicates are removed with ordinal comparison. Two content types reporting identical text
    /// yield one message, while text that differs only in case yields two.
    /// </summary>
    public IReadOnlyList<string> DistinctFieldStatusMessages =>
        ContentTypes
            .Where(contentType => contentType.HasFieldStatus)
            .Select(contentType => contentType.FieldStatusText)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    public bool HasDistinctFieldStatus => DistinctFieldStatusMessages.Count > 0;

    public bool HasDistinctFieldIssue =>
        ContentTypes.Any(contentType => contentType.HasFieldIssue);

    /// <summary>
    /// An issue takes precedence, so a warning is reported only when no content type on the card
    /// has an issue.
    /// </summary>
    public bool HasDistinctFieldWarning =>
        !HasDistinctFieldIssue &&
        ContentTypes.Any(contentType => contentType.HasFieldWarning);

    public bool IsDragTarget
    {
        get => _isDragTarget;
        set => SetProperty(ref _isDragTarget, value);
    }

    public bool IsSplitTarget
    {
        get => _isSplitTarget;
        set => SetProperty(ref _isSplitTarget, value);
    }

    /// <summary>
    /// The same collection instance is cleared and refilled, because the property is get-only.
    /// </summary>
    public void ReplaceContentTypes(IEnumerable<ContentTypeViewModel> contentTypes)
    {
        ContentTypes.Clear();
        foreach (var contentType in contentTypes)
            ContentTypes.Add(contentType);

        OnPropertyChanged(nameof(RepresentativeContentType));
        OnPropertyChanged(nameof(HasMultipleContentTypes));
        NotifyTriggerSettingsChanged();
        NotifyFieldStatusChanged();

        // Each content type is told its card role may have changed, since which one is
        // representative depends on the new order.
        foreach (var contentType in ContentTypes)
            contentType.NotifyCardRoleChanged();
    }

    /// <summary>
    /// A layout change only refreshes trigger-setting visibility and values, not field status.
    /// </summary>
    public void NotifyLayoutStateChanged() => NotifyTriggerSettingsChanged();

    /// <summary>
    /// Any new computed trigger property must be added here by name, or views bound to it will not
    /// refresh when content types change.
    /// </summary>
    private void NotifyTriggerSettingsChanged()
    {
        OnPropertyChanged(nameof(HasVisibleBindingOptions));
        OnPropertyChanged(nameof(ShowFrequency));
        OnPropertyChanged(nameof(ShowMinimumLength));
        OnPropertyChanged(nameof(ShowDefaultLengthToSkip));
        OnPropertyChanged(nameof(ShowDefaultSlope));
        OnPropertyChanged(nameof(TriggerSettingsSource));
        OnPropertyChanged(nameof(FrequencyValue));
        OnPropertyChanged(nameof(MinimumLengthValue));
        OnPropertyChanged(nameof(DefaultLengthToSkipValue));
        OnPropertyChanged(nameof(DefaultSlopeValue));
        OnPropertyChanged(nameof(FrequencyPlaceholder));
    }

    public void NotifyFieldStatusChanged()
    {
        OnPropertyChanged(nameof(DistinctFieldStatusMessages));
        OnPropertyChanged(nameof(HasDistinctFieldStatus));
        OnPropertyChanged(nameof(HasDistinctFieldIssue));
        OnPropertyChanged(nameof(HasDistinctFieldWarning));
    }
}
