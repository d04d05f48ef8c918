/*
 * Holds one preset row in a list: read-only metadata, an editable draft name, and state flags for
 * applying, editing, active, health, selection and search match. Each command forwards to a
 * callback supplied by the owner and passes the row itself, so the owner does the real work.
 * Command can-execute checks read the flags. Each flag setter returns early when nothing changed.
 * Otherwise it raises notifications for the computed display properties that depend on it and
 * calls RaiseCanExecuteChanged on the affected commands, so bound buttons re-evaluate. Health
 * badges are only shown while the row is the active preset.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Galvoto.Revit.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

public sealed class PresetRowViewModel : ObservableObject
{
    /// <summary>
    /// Owner-supplied callbacks; the constructor throws ArgumentNullException if any is null, so
    /// commands can invoke them without checks.
    /// </summary>
    private readonly Action<PresetRowViewModel> _applyPreset;
    private readonly Action<PresetRowViewModel> _editSetup;
    private readonly Action<PresetRowViewModel> _openIssues;
    private readonly Action<PresetRowViewModel> _editPreset;
    private readonly Action<PresetRowViewModel> _exportPreset;
    private readonly Action<PresetRowViewModel, TagMappingPresetDomain> _duplicatePreset;
    private readonly Action<PresetRowViewModel> _deletePreset;

    private string _name;
    private string _draftName;
    private bool _isApplying;
    private bool _isEditing;
    private bool _isActive;
    private ActiveConfigHealth _activeHealth;
    private bool _isSelected;
    private bool _canDelete;
    /// <summary>
    /// A new row counts as a search match until the owner's filtering sets it otherwise.
    /// </summary>
    private bool _isSearchMatch = true;

    public PresetRowViewModel(
        string id,
        string name,
        DateTime lastModifiedUtc,
        string createdBy,
        int tagBindingCount,
        string filePath,
        bool canDelete,
        TagMappingPresetDomain domain,
        bool isActive,
        ActiveConfigHealth activeHealth,
        Action<PresetRowViewModel> applyPreset,
        Action<PresetRowViewModel> editSetup,
        Action<PresetRowViewModel> openIssues,
        Action<PresetRowViewModel> editPreset,
        Action<PresetRowViewModel> exportPreset,
        Action<PresetRowViewModel, TagMappingPresetDomain> duplicatePreset,
        Action<PresetRowViewModel> deletePreset)
    {
        Id = id;
        _name = name;
        // The draft starts equal to the name, so an edit begins from the current value.
        _draftName = name;
        LastModifiedUtc = lastModifiedUtc;
        CreatedBy = createdBy;
        TagBindingCount = tagBindingCount;
        FilePath = filePath;
        Domain = domain;
        _canDelete = canDelete;
        _isActive = isActive;
        _activeHealth = activeHealth;
        _applyPreset = applyPreset ?? throw new ArgumentNullException(nameof(applyPreset));
        _editSetup = editSetup ?? throw new ArgumentNullException(nameof(editSetup));
        _openIssues = openIssues ?? throw new ArgumentNullException(nameof(openIssues));
        _editPreset = editPreset ?? throw new ArgumentNullException(nameof(editPreset));
        _exportPreset = exportPreset ?? throw new ArgumentNullException(nameof(exportPreset));
        _duplicatePreset = duplicatePreset ?? throw new ArgumentNullException(nameof(duplicatePreset));
        _deletePreset = deletePreset ?? throw new ArgumentNullException(nameof(deletePreset));

        // Activating is disabled while an apply is in progress and for the row that is already
        // active.
        ApplyCommand = new DelegateCommand(() => _applyPreset(this), () => !IsApplying && !IsActive);
        EditSetupCommand = new DelegateCommand(() => _editSetup(this), () => !IsApplying);
        OpenIssuesCommand = new DelegateCommand(() => _openIssues(this), () => !IsApplying);
        EditCommand = new DelegateCommand(() => _editPreset(this), () => !IsApplying);
        // Export is also blocked while the row is being edited.
        ExportCommand = new DelegateCommand(() => _exportPreset(this), () => !IsApplying && !IsEditing);
        DuplicateCommand = new DelegateCommand<TagMappingPresetDomain>(
            domain => _duplicatePreset(this, domain),
            _ => !IsApplying);
        // Delete needs the owner's CanDelete permission and is refused for the active preset.
        DeleteCommand = new DelegateCommand(() => _deletePreset(this), () => !IsApplying && CanDelete && !IsActive);
    }

    public string Id { get; }

    public DateTime LastModifiedUtc { get; }

    /// <summary>
    /// Converts the stored UTC time to local time and formats it with an abbreviated month, day,
    /// year and 12-hour clock in the current culture.
    /// </summary>
    public string LastModifiedDisplay =>
        LastModifiedUtc.ToLocalTime().ToString("MMM d, yyyy h:mm tt", CultureInfo.CurrentCulture);

    public string CreatedBy { get; }

    public int TagBindingCount { get; }

    public string FilePath { get; }

    public TagMappingPresetDomain Domain { get; }

    public bool CanDelete
    {
        get => _canDelete;
        set
        {
            // DeleteCommand's can-execute reads CanDelete, so buttons must be told when it
            // changes.
            if (SetProperty(ref _canDelete, value))
            {
                ((DelegateCommand)DeleteCommand).RaiseCanExecuteChanged();
            }
        }
    }

    public string Name
    {
        get => _name;
        private set
        {
            if (SetProperty(ref _name, value))
            {
                // SearchText embeds Name, so its binding has to be refreshed too.
                OnPropertyChanged(nameof(SearchText));
            }
        }
    }

    public string DraftName
    {
        get => _draftName;
        set => SetProperty(ref _draftName, value);
    }

    /// <summary>
    /// Joins name, creator and the domain enum's name with spaces into one string the owner can
    /// match search terms against.
    /// </summary>
    public string SearchText => $"{Name} {CreatedBy} {DomainDisplayName}";

    public bool IsSearchMatch
    {
        get => _isSearchMatch;
        internal set => SetProperty(ref _isSearchMatch, value);
    }

    public string DomainDisplayName => Domain.ToString();

    public ICommand ApplyCommand { get; }

    public ICommand EditSetupCommand { get; }

    public ICommand OpenIssuesCommand { get; }

    public ICommand EditCommand { get; }

    public ICommand ExportCommand { get; }

    public ICommand DuplicateCommand { get; }

    public ICommand DeleteCommand { get; }

    /// <summary>
    /// "Using..." while applying takes precedence. Otherwise the label is "Active" for the active
    /// row and "Activate" for the rest.
    /// </summary>
    public string ApplyButtonText => !IsApplying ? (IsActive ? "Active" : "Activate") : "Using...";

    public string ApplyButtonToolTip => IsActive
        ? "This preset is currently in use"
        : "Make Revit tag with this preset";

    public bool IsNotEditing => !IsEditing;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (!SetProperty(ref _isActive, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ApplyButtonText));
            OnPropertyChanged(nameof(ApplyButtonToolTip));
            // The health badges depend on IsActive as well as on ActiveHealth.
            RaiseActiveHealthProperties();
            ((DelegateCommand)ApplyCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)DeleteCommand).RaiseCanExecuteChanged();
        }
    }

    public ActiveConfigHealth ActiveHealth
    {
        get => _activeHealth;
        set
        {
            if (SetProperty(ref _activeHealth, value))
            {
                RaiseActiveHealthProperties();
            }
        }
    }

    /// <summary>
    /// True only for the active row whose health is non-null, readable and reports more than zero
    /// blocking issues.
    /// </summary>
    public bool ShowIssueWarning => IsActive
        && ActiveHealth is { CannotRead: false, BlockingIssueCount: > 0 };

    public string IssueWarningTooltip
    {
        get
        {
            // A null health gives a count of 0. A count of 1 reads "1 blocking issue", and 3 reads
            // "3 blocking issues".
            var count = ActiveHealth?.BlockingIssueCount ?? 0;
            var countText = count == 1 ? "1 blocking issue" : $"{count} blocking issues";
            return $"The preset Revit is tagging with has {countText}. Other presets are not checked.";
        }
    }

    /// <summary>
    /// True only when the active row's health says the config could not be read.
    /// </summary>
    public bool ShowCannotReadConfig => IsActive && ActiveHealth is { CannotRead: true };

    private void RaiseActiveHealthProperties()
    {
        OnPropertyChanged(nameof(ShowIssueWarning));
        OnPropertyChanged(nameof(IssueWarningTooltip));
        OnPropertyChanged(nameof(ShowCannotReadConfig));
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set
        {
            if (!SetProperty(ref _isEditing, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsNotEditing));
            ((DelegateCommand)ExportCommand).RaiseCanExecuteChanged();
        }
    }

    public bool IsApplying
    {
        get => _isApplying;
        set
        {
            if (!SetProperty(ref _isApplying, value))
            {
                return;
            }

            // The button label and the apply, edit, edit-setup, export, duplicate and delete
            // commands all depend on IsApplying.
            OnPropertyChanged(nameof(ApplyButtonText));
            ((DelegateCommand)ApplyCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)EditCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)EditSetupCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)ExportCommand).RaiseCanExecuteChanged();
            ((DelegateCommand<TagMappingPresetDomain>)DuplicateCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)DeleteCommand).RaiseCanExecuteChanged();
        }
    }

    public void RevertDraftName()
    {
        DraftName = Name;
    }

    public void CancelEdit()
    {
        // Does nothing when not editing, so a draft typed outside edit mode is left as is.
        if (!IsEditing)
        {
            return;
        }

        // The draft is restored before leaving edit mode, so the row never shows a stale draft
        // once editing ends.
        RevertDraftName();
        IsEditing = false;
    }
}

/// <summary>
/// Health of the active config, with a readability flag and a count of blocking issues. Unreadable
/// is a shared instance with CannotRead true and a zero count.
/// </summary>
public sealed record ActiveConfigHealth(bool CannotRead, int BlockingIssueCount)
{
    public static readonly ActiveConfigHealth Unreadable = new(true, 0);
}
