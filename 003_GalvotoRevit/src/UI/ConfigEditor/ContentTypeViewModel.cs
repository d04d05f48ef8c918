using System.Globalization;
using Galvoto.Compute.Configuration.Validation;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed class ContentTypeViewModel : ObservableObject
{
    private readonly Action<ContentTypeViewModel, bool> _toggleContentType;
    private bool _isEnabled;
    private bool _isEnabledPending;
    private bool _isTagTypePending;
    private bool _isTagTypeEditing;
    private string? _pendingTagFamilyAndTypeDisplay;
    private Validation.IssueRow? _inlineIssue;
    private bool _hasMissingTagType;
    private bool _hasIncompleteBinding;

    public ContentTypeViewModel(
        FamilyViewModel parentFamily,
        string name,
        string displayName,
        EditorContentBinding? binding,
        int order,
        bool isEnabled,
        bool hasMissingTagType,
        bool supportsBindingTriggerSettings,
        Validation.IssueRow? inlineIssue,
        Action<ContentTypeViewModel, bool> toggleContentType)
    {
        ParentFamily = parentFamily;
        Name = name;
        DisplayName = displayName;
        Binding = binding;
        Order = order;
        _isEnabled = isEnabled;
        _hasMissingTagType = hasMissingTagType;
        SupportsBindingTriggerSettings = supportsBindingTriggerSettings;
        _inlineIssue = inlineIssue;
        _toggleContentType = toggleContentType;
    }

    public FamilyViewModel ParentFamily { get; }
    public string Name { get; }
    public string DisplayName { get; }
    public int Order { get; }
    public EditorContentBinding? Binding { get; }
    public TagBindingCardViewModel? ParentCard { get; private set; }

    /// <summary>
    /// True when this content type is the first one of its parent card.
    /// </summary>
    public bool ShowsSharedTagSelector =>
        ParentCard is { ContentTypes.Count: > 0 } card
        && ReferenceEquals(card.ContentTypes[0], this);

    /// <summary>
    /// Raises a change notification for <see cref="ShowsSharedTagSelector"/>.
    /// </summary>
    public void NotifyCardRoleChanged() => OnPropertyChanged(nameof(ShowsSharedTagSelector));

    public bool HasMissingTagType
    {
        get => _hasMissingTagType;
        set
        {
            if (SetProperty(ref _hasMissingTagType, value))
            {
                OnPropertyChanged(nameof(FieldStatusText));
                OnPropertyChanged(nameof(HasFieldStatus));
                OnPropertyChanged(nameof(HasFieldIssue));
                OnPropertyChanged(nameof(HasFieldWarning));
                OnPropertyChanged(nameof(TagFamilyAndTypeDisplay));
                ParentCard?.NotifyFieldStatusChanged();
            }
        }
    }

    public bool SupportsBindingTriggerSettings { get; }

    public bool ShowBindingTriggerSettings
        => SupportsBindingTriggerSettings && IsEnabled;

    public bool IsLengthContentType => string.Equals(Name, "Length", StringComparison.Ordinal);
    public bool IsSlopeContentType => string.Equals(Name, "Slope", StringComparison.Ordinal);

    public double? FrequencyValue => Binding?.TriggerSettings?.Frequency;

    public double? MinimumLengthValue =>
        ParentFamily.SupportsPipeFlow
            ? Binding?.TriggerSettings?.MinimumPipeLengthMm
            : Binding?.TriggerSettings?.MinimumDuctLengthMm;

    public double? DefaultLengthToSkipValue => Binding?.TriggerSettings?.DefaultLengthToSkipMm;
    public double? DefaultSlopeValue => Binding?.TriggerSettings?.DefaultSlope;
    public string FrequencyPlaceholder =>
        CombinedBindingTriggerSettings.FrequencyPlaceholder([Name]);

    public string MinimumLengthPlaceholder =>
        Name is "TopExtension" or "BottomExtension"
            ? "Default = 1 mm"
            : "Default = none";

    public string DefaultLengthToSkipPlaceholder => "Default = none";
    public string DefaultSlopePlaceholder => "Default = 0%";
    public string FrequencyDisplayText =>
        Binding?.TriggerSettings?.Frequency?.ToString("0.#", CultureInfo.CurrentCulture)
        ?? string.Empty;

    public string MinimumLengthDisplayText =>
        MinimumLengthValue?.ToString(CultureInfo.CurrentCulture)
        ?? string.Empty;

    public string DefaultLengthToSkipDisplayText =>
        Binding?.TriggerSettings?.DefaultLengthToSkipMm?.ToString("0.#", CultureInfo.CurrentCulture)
        ?? string.Empty;

    public string DefaultSlopeDisplayText =>
        Binding?.TriggerSettings?.DefaultSlope?.ToString("0.#", CultureInfo.CurrentCulture)
        ?? string.Empty;

    public Validation.IssueRow? InlineIssue
    {
        get => _inlineIssue;
        set
        {
            if (SetProperty(ref _inlineIssue, value))
            {
                OnPropertyChanged(nameof(HasInlineIssue));
                OnPropertyChanged(nameof(FieldStatusText));
                OnPropertyChanged(nameof(HasFieldStatus));
                OnPropertyChanged(nameof(HasFieldIssue));
                OnPropertyChanged(nameof(HasFieldWarning));
                ParentCard?.NotifyFieldStatusChanged();
            }
        }
    }

    public bool HasInlineIssue
        => !string.IsNullOrWhiteSpace(InlineIssue?.Description);

    public bool HasIncompleteBinding
    {
        get => _hasIncompleteBinding;
        set
        {
            if (SetProperty(ref _hasIncompleteBinding, value))
            {
                OnPropertyChanged(nameof(FieldStatusText));
                OnPropertyChanged(nameof(HasFieldStatus));
                OnPropertyChanged(nameof(HasFieldIssue));
                OnPropertyChanged(nameof(HasFieldWarning));
                ParentCard?.NotifyFieldStatusChanged();
            }
        }
    }

    public string? FieldStatusText =>
        IsEnabled
        && !IsStatusBusy
            ? HasInlineIssue
                ? InlineIssue?.Description
                : HasMissingTagType
                    ? "Missing tag family or type."
                    : HasIncompleteBinding
                        ? "Select tag family + type."
                        : null
            : null;
    public bool HasFieldStatus => !string.IsNullOrWhiteSpace(FieldStatusText);
    public bool HasFieldIssue =>
        !IsStatusBusy
        && ((HasInlineIssue
            && InlineIssue?.Severity != ValidationSeverity.Warning)
            || HasMissingTagType
            || HasIncompleteBinding);
    public bool HasFieldWarning =>
        !IsStatusBusy
        && !HasFieldIssue
        && HasInlineIssue
        && InlineIssue?.Severity == ValidationSeverity.Warning;

    public string TagFamilyAndTypeDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PendingTagFamilyAndTypeDisplay))
            {
                return PendingTagFamilyAndTypeDisplay;
            }

            return Binding is null || string.IsNullOrWhiteSpace(Binding.TagFamilyName) || string.IsNullOrWhiteSpace(Binding.TagFamilyTypeName)
                ? "Not configured"
                : HasMissingTagType
                    ? $"{Binding.TagFamilyName} / {Binding.TagFamilyTypeName} (missing)"
                    : $"{Binding.TagFamilyName} / {Binding.TagFamilyTypeName}";
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetProperty(ref _isEnabled, value))
            {
                OnPropertyChanged(nameof(HasIncompleteBinding));
                OnPropertyChanged(nameof(FieldStatusText));
                OnPropertyChanged(nameof(HasFieldStatus));
                OnPropertyChanged(nameof(HasFieldIssue));
                OnPropertyChanged(nameof(HasFieldWarning));
                OnPropertyChanged(nameof(ShowStatusIcon));
                OnPropertyChanged(nameof(ShowBindingTriggerSettings));
                ParentCard?.NotifyLayoutStateChanged();
                ParentCard?.NotifyFieldStatusChanged();
                IsEnabledPending = true;
                _toggleContentType(this, value);
            }
        }
    }

    public bool IsEnabledPending
    {
        get => _isEnabledPending;
        set
        {
            if (SetProperty(ref _isEnabledPending, value))
            {
                OnPendingStateChanged();
            }
        }
    }

    public bool IsTagTypePending
    {
        get => _isTagTypePending;
        set
        {
            if (SetProperty(ref _isTagTypePending, value))
            {
                OnPendingStateChanged();
            }
        }
    }

    public bool IsStatusPending => IsEnabledPending || IsTagTypePending;

    public bool IsTagTypeEditing
    {
        get => _isTagTypeEditing;
        private set
        {
            if (SetProperty(ref _isTagTypeEditing, value))
            {
                OnPendingStateChanged();
            }
        }
    }

    public bool IsStatusBusy => IsStatusPending || IsTagTypeEditing;

    public string? PendingTagFamilyAndTypeDisplay
    {
        get => _pendingTagFamilyAndTypeDisplay;
        set
        {
            if (SetProperty(ref _pendingTagFamilyAndTypeDisplay, value))
            {
                OnPropertyChanged(nameof(TagFamilyAndTypeDisplay));
            }
        }
    }

    public bool CanEditTagType => IsEnabled && !IsStatusBusy;
    public bool CanToggleEnabled => !IsStatusBusy;
    public bool ShowStatusIcon => IsEnabled && !IsStatusBusy;

    public bool IsGrouped => (Binding?.CoveredContentTypes.Count ?? 0) > 1;

    public void AttachToCard(TagBindingCardViewModel parentCard)
    {
        ParentCard = parentCard;
        OnPropertyChanged(nameof(ParentCard));
        OnPropertyChanged(nameof(ShowsSharedTagSelector));
    }

    public void BeginTagTypeEditing()
    {
        InlineIssue = null;
        IsTagTypeEditing = true;
    }

    public void EndTagTypeEditing()
    {
        if (!IsStatusPending)
        {
            IsTagTypeEditing = false;
        }
    }

    private void OnPendingStateChanged()
    {
        OnPropertyChanged(nameof(IsStatusPending));
        OnPropertyChanged(nameof(IsStatusBusy));
        OnPropertyChanged(nameof(HasIncompleteBinding));
        OnPropertyChanged(nameof(FieldStatusText));
        OnPropertyChanged(nameof(HasFieldStatus));
        OnPropertyChanged(nameof(HasFieldIssue));
        OnPropertyChanged(nameof(HasFieldWarning));
        OnPropertyChanged(nameof(CanEditTagType));
        OnPropertyChanged(nameof(CanToggleEnabled));
        OnPropertyChanged(nameof(ShowStatusIcon));
        ParentCard?.NotifyFieldStatusChanged();
    }
}

public sealed class TagTypeOptionViewModel : ObservableObject
{
    private bool _isCurrent;

    public TagTypeOptionViewModel(string tagFamilyName, string tagTypeName, bool isMissing = false)
    {
        TagFamilyName = tagFamilyName;
        TagTypeName = tagTypeName;
        IsMissing = isMissing;
        SearchText = $"{TagFamilyName} {TagTypeName}";
    }

    public string TagFamilyName { get; }
    public string TagTypeName { get; }
    public bool IsMissing { get; }
    public string DisplayName => $"{TagFamilyName} / {TagTypeName}";
    public string SearchText { get; }

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }
}
