/*
 * Backs one family card in the config editor by wrapping an ElementFamilySelector. Header,
 * type-list, count and tag-binding summary text are computed on demand from the selector. Changes
 * to enabled state, pipe flow and standard placement first update local state and raise
 * notifications, then report through owner-supplied callbacks; select, duplicate, delete and move
 * actions are likewise handed to the owner. Most display properties are computed rather than
 * stored, so each setter must raise notifications for every property that depends on it. The
 * duplicating, deleting and moving flags must also refresh command can-execute state.
 * BeginFamilyTypeEditing and EndFamilyTypeEditing bracket family/type edits, and the pending flag
 * keeps the field busy between them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed class FamilyViewModel : ObservableObject
{
    /// <summary>
    /// Number of type lines shown for a single family while the list is collapsed; seven configured
    /// types show the first five.
    /// </summary>
    private const int CollapsedTypeLineLimit = 5;

    private bool _isExpanded;
    private bool _isDuplicating;
    private bool _isDeleting;
    private bool _canDuplicate;
    private bool _isFamilyTypePending;
    private bool _isFamilyTypeEditing;
    private string? _pendingFamilyAndTypeDisplay;
    /// <summary>
    /// When non-null, this replaces the type lines derived from the selector. A list that is
    /// exactly ["All"] also counts as "all types" in TypeCountSummary.
    /// </summary>
    private readonly IReadOnlyList<string>? _typeLinesOverride;
    /// <summary>
    /// Total types available for the family, used as the denominator in TypeCountSummary; zero or
    /// less leaves the total out of the text.
    /// </summary>
    private readonly int _availableTypeCount;
    private bool _isTypeListExpanded;
    private string? _inlineIssueText;
    private string? _tagRuleIssueText;
    private bool _hasMissingFamilyType;
    private bool _hasIncompleteFamilyType;
    private readonly Action<FamilyViewModel, PipeFlow> _setPipeFlow;
    private PipeFlow _pipeFlow;
    private readonly Action<FamilyViewModel, bool> _setUseStandardPlacement;
    private bool _useStandardPlacement;
    private bool _isEmzPreset;

    public ObservableCollection<TagBindingCardViewModel> TagBindingCards { get; } = new();

    public ObservableCollection<ContentTypeViewModel> ContentTypes { get; } = new();

    public FamilyViewModel(
        string familyName,
        ElementFamilySelector selector,
        int selectorIndex,
        bool isExpanded,
        bool canDelete,
        bool canDuplicate,
        bool hasMissingFamilyType,
        bool supportsPipeFlow,
        PipeFlow pipeFlow,
        bool isEmzPreset,
        IReadOnlyList<string>? typeLinesOverride,
        int availableTypeCount,
        string? inlineIssueText,
        Action<FamilyViewModel, PipeFlow> setPipeFlow,
        Action<FamilyViewModel, bool> setUseStandardPlacement,
        Action<FamilyViewModel, bool> setEnabled,
        Action<FamilyViewModel> selectFamily,
        Action<FamilyViewModel> duplicateFamily,
        Action<FamilyViewModel> deleteFamily,
        Action<FamilyViewModel, MoveTarget> moveFamily,
        IReadOnlyList<MoveTarget> targetInstances)
    {
        FamilyName = familyName;
        Selector = selector;
        SelectorIndex = selectorIndex;
        _isExpanded = isExpanded;
        CanDelete = canDelete;
        _canDuplicate = canDuplicate;
        _hasMissingFamilyType = hasMissingFamilyType;
        SupportsPipeFlow = supportsPipeFlow;
        _pipeFlow = pipeFlow;
        _setPipeFlow = setPipeFlow;
        _isEmzPreset = isEmzPreset;
        // A selector with no standard-placement value is treated as off.
        _useStandardPlacement = selector.UseStandardPlacement ?? false;
        _setUseStandardPlacement = setUseStandardPlacement;
        _setEnabled = setEnabled;
        // Enabled state starts from the selector's active flag. Later changes go through IsEnabled
        // and the owner callback; this class does not write them back into the selector.
        _isEnabled = selector.IsActive;
        _typeLinesOverride = typeLinesOverride;
        _availableTypeCount = availableTypeCount;
        _inlineIssueText = inlineIssueText;
        ToggleTypeListCommand = new DelegateCommand(() => IsTypeListExpanded = !IsTypeListExpanded);
        // selectFamily runs on every toggle, both when expanding and when collapsing, before the
        // expansion flips.
        ToggleExpandedCommand = new DelegateCommand(() =>
        {
            selectFamily(this);
            IsExpanded = !IsExpanded;
        });
        // Can-execute mirrors CanDuplicateButton and is re-evaluated only when
        // RaiseCanExecuteChanged is called from the CanDuplicate, duplicating, deleting or moving
        // setters.
        DuplicateCommand = new DelegateCommand(
            () => duplicateFamily(this),
            () => CanDuplicateButton);
        DeleteCommand = new DelegateCommand(
            () => deleteFamily(this),
            () => CanDelete && !IsBusy);

        TargetInstances = targetInstances;
        // Moving needs the card not to be busy and at least one entry in TargetInstances.
        MoveToCommand = new DelegateCommand<MoveTarget?>(
            target => moveFamily(this, target!),
            _ => !IsBusy && TargetInstances.Count > 0);
    }

    public string FamilyName { get; }

    public ElementFamilySelector Selector { get; }

    public int SelectorIndex { get; }

    public IReadOnlyList<MoveTarget> TargetInstances { get; }

    public bool CanDelete { get; }

    private bool _isEnabled;
    private readonly Action<FamilyViewModel, bool> _setEnabled;

    /// <summary>Whether this family participates in auto-tag.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // Returns early on an unchanged value so the owner callback fires only on real
            // changes. BindingSummary is re-raised because it reads _isEnabled.
            if (value == _isEnabled) return;
            _isEnabled = value;
            OnPropertyChanged(nameof(IsEnabled));
            OnPropertyChanged(nameof(BindingSummary));
            _setEnabled(this, value);
        }
    }

    public bool SupportsPipeFlow { get; }

    public bool IsPressurized
    {
        get => _pipeFlow == PipeFlow.Pressurized;
        // Assigning false is ignored, so clearing one option on its own never changes the flow;
        // the flow changes only when an option is set to true.
        set { if (value) SetPipeFlow(PipeFlow.Pressurized); }
    }

    public bool IsGravity
    {
        get => _pipeFlow == PipeFlow.Gravity;
        set { if (value) SetPipeFlow(PipeFlow.Gravity); }
    }

    public bool IsEmzPreset
    {
        get => _isEmzPreset;
        set
        {
            // ShowStandardPlacementOverride mirrors this flag, so it is notified together with it.
            if (SetProperty(ref _isEmzPreset, value))
                OnPropertyChanged(nameof(ShowStandardPlacementOverride));
        }
    }

    public bool ShowStandardPlacementOverride => IsEmzPreset;

    public bool UseStandardPlacement
    {
        get => _useStandardPlacement;
        set
        {
            if (value == _useStandardPlacement) return;
            _useStandardPlacement = value;
            OnPropertyChanged(nameof(UseStandardPlacement));
            _setUseStandardPlacement(this, value);
        }
    }

    /// <summary>
    /// Shared by IsPressurized and IsGravity. Both booleans are re-raised because switching the
    /// flow changes both, and then the owner callback reports the new flow.
    /// </summary>
    private void SetPipeFlow(PipeFlow flow)
    {
        if (_pipeFlow == flow)
            return;

        _pipeFlow = flow;
        OnPropertyChanged(nameof(IsPressurized));
        OnPropertyChanged(nameof(IsGravity));
        _setPipeFlow(this, flow);
    }
    public bool CanDuplicate
    {
        get => _canDuplicate;
        set
        {
            // The duplicate button's enabled state and the command's can-execute both depend on
            // this flag, so both are refreshed.
            if (SetProperty(ref _canDuplicate, value))
            {
                OnPropertyChanged(nameof(CanDuplicateButton));
                ((DelegateCommand)DuplicateCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasMissingFamilyType
    {
        get => _hasMissingFamilyType;
        set
        {
            // A missing type changes the header (it adds the "(missing)" suffix) and the field
            // status, so both groups of dependent properties are refreshed.
            if (SetProperty(ref _hasMissingFamilyType, value))
            {
                RaiseFamilyTypeDisplayChanged();
                OnPropertyChanged(nameof(FieldStatusText));
                OnPropertyChanged(nameof(HasFieldStatus));
                OnPropertyChanged(nameof(HasFieldIssue));
            }
        }
    }

    public string? InlineIssueText
    {
        get => _inlineIssueText;
        set
        {
            // In FieldStatusText, inline issue text takes precedence over the missing-type
            // message. Both are hidden while the family/type field is busy.
            if (SetProperty(ref _inlineIssueText, value))
            {
                OnPropertyChanged(nameof(HasInlineIssue));
                OnPropertyChanged(nameof(FieldStatusText));
                OnPropertyChanged(nameof(HasFieldStatus));
                OnPropertyChanged(nameof(HasFieldIssue));
            }
        }
    }

    public bool HasInlineIssue => !string.IsNullOrWhiteSpace(InlineIssueText);

    public string? TagRuleIssueText
    {
        get => _tagRuleIssueText;
        set
        {
            if (SetProperty(ref _tagRuleIssueText, value))
                OnPropertyChanged(nameof(HasTagRuleIssue));
        }
    }

    public bool HasTagRuleIssue => !string.IsNullOrWhiteSpace(TagRuleIssueText);

    /// <summary>Status text shown next to the family/type label.</summary>
    public string? FieldStatusText
        => IsFamilyTypeBusy
            ? null
            : HasInlineIssue
                ? InlineIssueText
                : (HasMissingFamilyType ? "Missing family or type." : null);

    /// <summary>Whether the field status text has content to show.</summary>
    public bool HasFieldStatus => !string.IsNullOrWhiteSpace(FieldStatusText);

    /// <summary>Whether the field should show error styling.</summary>
    public bool HasFieldIssue => !IsFamilyTypeBusy && (HasMissingFamilyType || HasInlineIssue);

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsDuplicating
    {
        get => _isDuplicating;
        set
        {
            if (SetProperty(ref _isDuplicating, value))
            {
                OnBusyStateChanged();
                OnPropertyChanged(nameof(DuplicateButtonText));
            }
        }
    }

    public bool IsDeleting
    {
        get => _isDeleting;
        set
        {
            if (SetProperty(ref _isDeleting, value))
            {
                OnBusyStateChanged();
                OnPropertyChanged(nameof(DeleteButtonText));
            }
        }
    }

    /// <summary>
    /// Any one of the three operations in progress disables duplicate, delete and move.
    /// </summary>
    public bool IsBusy => IsDuplicating || IsDeleting || IsMoving;

    private bool _isMoving;

    public bool IsFamilyTypePending
    {
        get => _isFamilyTypePending;
        set
        {
            // Pending and editing each make the field busy, which hides the status icon, status
            // text and error styling.
            if (SetProperty(ref _isFamilyTypePending, value))
                OnFamilyTypeBusyStateChanged();
        }
    }

    public bool IsFamilyTypeEditing
    {
        get => _isFamilyTypeEditing;
        private set
        {
            if (SetProperty(ref _isFamilyTypeEditing, value))
                OnFamilyTypeBusyStateChanged();
        }
    }

    public bool IsFamilyTypeBusy => IsFamilyTypePending || IsFamilyTypeEditing;

    public string? PendingFamilyAndTypeDisplay
    {
        get => _pendingFamilyAndTypeDisplay;
        set
        {
            if (SetProperty(ref _pendingFamilyAndTypeDisplay, value))
                RaiseFamilyTypeDisplayChanged();
        }
    }

    /// <summary>Whether the family/type status icon is shown (hidden while busy).</summary>
    public bool ShowFamilyTypeStatusIcon => !IsFamilyTypeBusy;

    public bool CanDuplicateButton => CanDuplicate && !IsBusy;

    public bool CanDeleteButton => CanDelete && !IsBusy;

    public string DuplicateButtonText => IsDuplicating ? "Duplicating..." : "Duplicate";

    public string DeleteButtonText => IsDeleting ? "Deleting..." : "Delete";

    public ICommand ToggleExpandedCommand { get; }

    public ICommand DuplicateCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand MoveToCommand { get; }

    public bool HasTargetInstances => TargetInstances.Count > 0;

    public bool IsMoving
    {
        get => _isMoving;
        set
        {
            // Does the same refresh as OnBusyStateChanged, in its own order, and also raises
            // MoveToButtonText.
            if (SetProperty(ref _isMoving, value))
            {
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(MoveToButtonText));
                OnPropertyChanged(nameof(CanMoveTo));
                ((DelegateCommand<MoveTarget?>)MoveToCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)DuplicateCommand).RaiseCanExecuteChanged();
                ((DelegateCommand)DeleteCommand).RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(CanDeleteButton));
                OnPropertyChanged(nameof(CanDuplicateButton));
            }
        }
    }

    public string MoveToButtonText => IsMoving ? "Moving..." : "Move to...";

    public bool CanMoveTo => !IsBusy && HasTargetInstances;

    public string FamilyHeaderLine
    {
        get
        {
            // A pending display string wins over every other header state. "Not configured" needs
            // both the incomplete flag and no non-blank family name in the selector.
            if (!string.IsNullOrWhiteSpace(PendingFamilyAndTypeDisplay))
                return PendingFamilyAndTypeDisplay!;

            if (HasIncompleteFamilyType && ConfiguredFamilyCount == 0)
                return "Not configured";

            return HasMissingFamilyType ? $"{FamilyName} (missing)" : FamilyName;
        }
    }

    public IReadOnlyList<string> TypeLines
    {
        get
        {
            // There are no lines while a pending display is shown or no family is configured.
            // Otherwise the result is the override if one exists, else the selector's type names
            // with "*" shown as "All", or a single "No types selected" line when no name is
            // non-blank.
            if (!string.IsNullOrWhiteSpace(PendingFamilyAndTypeDisplay)
                || ConfiguredFamilyCount == 0)
                return [];

            if (_typeLinesOverride != null)
                return _typeLinesOverride;

            return ConfiguredFamilyTypeNames.Count == 0
                ? ["No types selected"]
                : ConfiguredFamilyTypeNames
                    .Select(typeName => typeName == "*" ? "All" : typeName)
                    .ToArray();
        }
    }

    public bool HasTypeLines => VisibleTypeLines.Count > 0;

    public IReadOnlyList<string> VisibleTypeLines
    {
        get
        {
            var typeLines = TypeLines;
            if (IsTypeListExpanded)
                return typeLines;

            // Collapsed multi-family cards hide all type lines. With two families configured and
            // the list collapsed, VisibleTypeLines is empty, and HasHiddenTypeLines is true if
            // TypeLines has any entry.
            if (ConfiguredFamilyCount > 1)
                return [];

            return typeLines.Count <= CollapsedTypeLineLimit
                ? typeLines
                : typeLines.Take(CollapsedTypeLineLimit).ToArray();
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this means: more than five lines, or several families
    /// with at least one line.
    /// </summary>
    public bool HasHiddenTypeLines
        => TypeLines.Count > CollapsedTypeLineLimit
           || ConfiguredFamilyCount > 1 && TypeLines.Count > 0;

    public string TypeOverflowText => IsTypeListExpanded ? "Show less" : "Show more";

    public bool IsTypeListExpanded
    {
        get => _isTypeListExpanded;
        set
        {
            if (SetProperty(ref _isTypeListExpanded, value))
            {
                OnPropertyChanged(nameof(VisibleTypeLines));
                OnPropertyChanged(nameof(HasTypeLines));
                OnPropertyChanged(nameof(TypeOverflowText));
            }
        }
    }

    public ICommand ToggleTypeListCommand { get; }

    public string TypeCountSummary
    {
        get
        {
            // Empty for pending, unconfigured or multi-family cards. For example, selector types
            // A, B and C with 10 available give "3 of 10 types"; with "*" among them and 10
            // available, the text is "All 10 types".
            if (!string.IsNullOrWhiteSpace(PendingFamilyAndTypeDisplay)
                || ConfiguredFamilyCount == 0)
                return string.Empty;

            if (ConfiguredFamilyCount > 1)
                return string.Empty;

            var selectedTypes = ConfiguredFamilyTypeNames;
            if (selectedTypes.Count == 0)
                return "No types selected";

            // The "*" check runs before the count is used, so a "*" entry never shows up as an
            // ordinary counted type.
            var includesAllTypes = selectedTypes.Contains("*")
                                   || _typeLinesOverride is ["All"];
            if (includesAllTypes)
                return _availableTypeCount > 0
                    ? $"All {_availableTypeCount} types"
                    : "All types";

            return _availableTypeCount > 0
                ? $"{selectedTypes.Count} of {_availableTypeCount} types"
                : $"{selectedTypes.Count} types";
        }
    }

    /// <summary>
    /// Single-family cards join header and types on one line, such as "Valve / A, B"; multi-family
    /// cards show only the type lines, one per line.
    /// </summary>
    public string FamilyAndTypeDisplay
        => TypeLines.Count == 0
            ? FamilyHeaderLine
            : ConfiguredFamilyCount <= 1
                ? $"{FamilyHeaderLine} / {string.Join(", ", TypeLines)}"
                : string.Join(Environment.NewLine, TypeLines);

    public bool HasIncompleteFamilyType
    {
        get => _hasIncompleteFamilyType;
        set
        {
            if (SetProperty(ref _hasIncompleteFamilyType, value))
                RaiseFamilyTypeDisplayChanged();
        }
    }

    /// <summary>
    /// Called when the pending display, missing state or incomplete state changes, since every
    /// property listed here reads at least one of them.
    /// </summary>
    private void RaiseFamilyTypeDisplayChanged()
    {
        OnPropertyChanged(nameof(FamilyHeaderLine));
        OnPropertyChanged(nameof(TypeLines));
        OnPropertyChanged(nameof(VisibleTypeLines));
        OnPropertyChanged(nameof(HasTypeLines));
        OnPropertyChanged(nameof(HasHiddenTypeLines));
        OnPropertyChanged(nameof(TypeOverflowText));
        OnPropertyChanged(nameof(TypeCountSummary));
        OnPropertyChanged(nameof(FamilyAndTypeDisplay));
    }

    /// <summary>
    /// One-line summary of the tag bindings for this family, shown under the header so the
    /// user can tell a "no bindings" family from a collapsed-but-configured one.
    /// </summary>
    public string BindingSummary
    {
        get
        {
            // The disabled state overrides binding counts. When bindings exist but none are
            // active, the text is "No active tag rules"; with three active bindings, it is "3 tag
            // rules".
            if (!_isEnabled) return "Off. Auto Tag skips these families";
            var enabled = EnabledBindingCount;
            if (enabled == 0)
                return Selector.PhysicalTagBindings.Count > 0 ? "No active tag rules" : "No tag rules";
            return enabled == 1 ? "1 tag rule" : $"{enabled} tag rules";
        }
    }

    /// <summary>
    /// Flattens type names from every family entry and drops blank ones; duplicates across families
    /// are kept.
    /// </summary>
    private IReadOnlyList<string> ConfiguredFamilyTypeNames
        => Selector.ElementFamilies
            .SelectMany(family => family.ElementFamilyTypeNames)
            .Where(typeName => !string.IsNullOrWhiteSpace(typeName))
            .ToArray();

    /// <summary>
    /// Counts distinct non-blank family names with case-sensitive comparison, so entries "A", "A"
    /// and "a" count as 2.
    /// </summary>
    private int ConfiguredFamilyCount
        => Selector.ElementFamilies
            .Select(family => family.ElementFamilyName)
            .Where(familyName => !string.IsNullOrWhiteSpace(familyName))
            .Distinct(StringComparer.Ordinal)
            .Count();

    private int EnabledBindingCount
        => Selector.PhysicalTagBindings.Count(binding => binding.IsActive);

    public void ReplaceContentTypes(IEnumerable<ContentTypeViewModel> contentTypes)
    {
        // Clearing and then adding raises one reset notification and then one add notification per
        // item.
        ContentTypes.Clear();
        foreach (var type in contentTypes)
            ContentTypes.Add(type);
    }

    public void ReplaceTagBindingCards(IEnumerable<TagBindingCardViewModel> tagBindingCards)
    {
        // Same clear-then-add pattern as ReplaceContentTypes, so bound lists rebuild item by item.
        TagBindingCards.Clear();
        foreach (var card in tagBindingCards)
            TagBindingCards.Add(card);
    }

    public void BeginFamilyTypeEditing()
    {
        // Clears any inline issue before editing starts so the field shows no stale error during
        // the edit.
        InlineIssueText = null;
        IsFamilyTypeEditing = true;
    }

    public void EndFamilyTypeEditing()
    {
        // Editing stays on while a family/type change is pending. A later call made after
        // IsFamilyTypePending turns false is needed to clear it.
        if (!IsFamilyTypePending)
            IsFamilyTypeEditing = false;
    }

    private void OnFamilyTypeBusyStateChanged()
    {
        OnPropertyChanged(nameof(IsFamilyTypeBusy));
        OnPropertyChanged(nameof(ShowFamilyTypeStatusIcon));
        OnPropertyChanged(nameof(FieldStatusText));
        OnPropertyChanged(nameof(HasFieldStatus));
        OnPropertyChanged(nameof(HasFieldIssue));
    }

    /// <summary>
    /// Refreshes the duplicate, delete and move enabled state and their command can-execute.
    /// </summary>
    private void OnBusyStateChanged()
    {
        // IsBusy is raised first because every other property and command refreshed here reads it.
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanDuplicateButton));
        OnPropertyChanged(nameof(CanDeleteButton));
        OnPropertyChanged(nameof(CanMoveTo));
        ((DelegateCommand<MoveTarget?>)MoveToCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)DuplicateCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)DeleteCommand).RaiseCanExecuteChanged();
    }
}
