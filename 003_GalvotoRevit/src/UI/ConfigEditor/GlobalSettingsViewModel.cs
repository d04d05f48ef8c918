/*
 * This view model backs the global settings page. Load reads the settings document through the
 * store and shows its leader, view-marker and pipe-angle values, with four profile pickers loaded
 * from the same document. Each edited value is compared with a saved baseline to compute IsDirty.
 * Save copies the loaded document, writes the page's values and each picker's state into the copy,
 * writes it to disk, pushes it to the config service, and then moves the baselines. The pickers
 * call back through IProfilePickerHost to report status, save a change at once, or refresh dirty
 * state. RaiseCommandStates re-evaluates every command after each change.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

/* The Global Revit Settings page. It edits the four reusable profiles (tag
   orientation, duct inside layout, duct tag rules, secondary group layout), the
   two global switches (leader attachment sides and view-marker avoidance) and
   the pipe angle limits, and saves them to the global settings file. Saving
   never triggers generation. */
public sealed class GlobalSettingsViewModel : ObservableObject, IProfilePickerHost
{
    private readonly IGlobalGalvotoSettingsStore _store;
    private readonly IConfigService _configService;
    private readonly Action _cancel;
    private readonly string _settingsFilePath;
    /// <summary>
    /// This holds the last document read or written. Save and SaveSettingsNow start from a copy of
    /// it, so keys this page does not edit survive. A failed load replaces it with a new default
    /// document.
    /// </summary>
    private GlobalGalvotoSettings _loadedSettings = new();

    /// <summary>
    /// Each _saved field holds the value last loaded or saved, and IsDirty compares the matching
    /// live field against it.
    /// </summary>
    private LeaderAttachmentSides _savedLeaderAttachmentSides;
    private LeaderAttachmentSides _selectedLeaderAttachmentSides;
    private bool _savedAvoidViewMarkers;
    private bool _avoidViewMarkers;

    private PipeAngleLimits _savedPipeAngleLimits = PipeAngleLimits.Default;
    /// <summary>
    /// These starting angles are only shown until Load runs from the constructor and replaces them
    /// with the loaded or default limits.
    /// </summary>
    private double _flatDegrees = 0.2;
    private double _slopedDegrees = 10d;
    private double _riserDegrees = 85d;

    private bool _hasError;
    private bool _isSaving;
    private string _statusText = "Ready.";
    /// <summary>
    /// This is false after a failed load, and it turns off both CanSave and CanEdit until a later
    /// Load succeeds.
    /// </summary>
    private bool _canSaveLoadedDocument = true;

    public GlobalSettingsViewModel(
        IGlobalGalvotoSettingsStore store,
        IConfigService configService,
        IProfileStore<TagOrientationProfile> tagOrientationStore,
        IProfileStore<DuctInsideLayoutProfile> ductInsideLayoutStore,
        IProfileStore<DuctTagRulesProfile> ductTagRulesStore,
        IProfileStore<SecondaryGroupLayoutProfile> secondaryGroupLayoutStore,
        string settingsFilePath,
        Action cancel,
        Func<TagOrientationProfile, string> editTagOrientationProfile,
        Func<DuctTagRulesProfile, string> editDuctTagRulesProfile,
        IProfileTransferDialogs transferDialogs)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        // The path is used only to name the file in the load-failure message; reading and writing
        // go through the store.
        _settingsFilePath = string.IsNullOrWhiteSpace(settingsFilePath)
            ? throw new ArgumentException("A global settings file path is required.", nameof(settingsFilePath))
            : settingsFilePath;
        _cancel = cancel ?? throw new ArgumentNullException(nameof(cancel));

        if (editTagOrientationProfile is null)
        {
            throw new ArgumentNullException(nameof(editTagOrientationProfile));
        }

        if (editDuctTagRulesProfile is null)
        {
            throw new ArgumentNullException(nameof(editDuctTagRulesProfile));
        }

        // Only the tag orientation and duct tag rules pickers get an editor, and every picker
        // receives this view model as its host.
        TagOrientation = new ProfilePickerViewModel<TagOrientationProfile>(
            ProfileKinds.TagOrientation, tagOrientationStore, transferDialogs, this,
            new ProfileEditor<TagOrientationProfile>("Edit table...", editTagOrientationProfile));
        DuctInsideLayout = new ProfilePickerViewModel<DuctInsideLayoutProfile>(
            ProfileKinds.DuctInsideLayout, ductInsideLayoutStore, transferDialogs, this);
        DuctTagRules = new ProfilePickerViewModel<DuctTagRulesProfile>(
            ProfileKinds.DuctTagRules, ductTagRulesStore, transferDialogs, this,
            new ProfileEditor<DuctTagRulesProfile>("Edit rules...", editDuctTagRulesProfile));
        SecondaryGroupLayout = new ProfilePickerViewModel<SecondaryGroupLayoutProfile>(
            ProfileKinds.SecondaryGroupLayout, secondaryGroupLayoutStore, transferDialogs, this);

        // Save runs only while CanSave holds, and Cancel stays available until a save is in
        // progress.
        SaveCommand = new DelegateCommand(Save, () => CanSave);
        CancelCommand = new DelegateCommand(_cancel, () => !IsSaving);

        // Load must run after the pickers and commands are assigned, because it calls each
        // picker's Load and RaiseCommandStates.
        Load();
    }

    public DelegateCommand SaveCommand { get; }

    public DelegateCommand CancelCommand { get; }

    public ProfilePickerViewModel<TagOrientationProfile> TagOrientation { get; }

    public ProfilePickerViewModel<DuctInsideLayoutProfile> DuctInsideLayout { get; }

    public ProfilePickerViewModel<DuctTagRulesProfile> DuctTagRules { get; }

    public ProfilePickerViewModel<SecondaryGroupLayoutProfile> SecondaryGroupLayout { get; }

    public LeaderAttachmentSides SelectedLeaderAttachmentSides
    {
        get => _selectedLeaderAttachmentSides;
        set
        {
            // SetProperty returns false when the value did not change, so a repeated assignment
            // raises no dependent notifications.
            if (!SetProperty(ref _selectedLeaderAttachmentSides, value))
            {
                return;
            }

            // The two radio-button properties are derived from this one, so both are refreshed
            // here along with IsDirty.
            OnPropertyChanged(nameof(IsLeftRightOnlySelected));
            OnPropertyChanged(nameof(IsAllSidesSelected));
            OnPropertyChanged(nameof(IsDirty));
            RaiseCommandStates();
        }
    }

    public bool IsLeftRightOnlySelected
    {
        get => SelectedLeaderAttachmentSides == LeaderAttachmentSides.LeftRightOnly;
        set
        {
            // Setting false is ignored, so unchecking a radio button never changes the selection;
            // only the newly checked button writes its value.
            if (value)
            {
                SelectedLeaderAttachmentSides = LeaderAttachmentSides.LeftRightOnly;
            }
        }
    }

    public bool IsAllSidesSelected
    {
        get => SelectedLeaderAttachmentSides == LeaderAttachmentSides.All;
        set
        {
            if (value)
            {
                SelectedLeaderAttachmentSides = LeaderAttachmentSides.All;
            }
        }
    }

    public bool AvoidViewMarkers
    {
        get => _avoidViewMarkers;
        set
        {
            if (!SetProperty(ref _avoidViewMarkers, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsDirty));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// All three angle setters go through SetPipeAngle, which also refreshes the validation problem
    /// and the dirty state.
    /// </summary>
    public double FlatDegrees
    {
        get => _flatDegrees;
        set => SetPipeAngle(ref _flatDegrees, value);
    }

    public double SlopedDegrees
    {
        get => _slopedDegrees;
        set => SetPipeAngle(ref _slopedDegrees, value);
    }

    public double RiserDegrees
    {
        get => _riserDegrees;
        set => SetPipeAngle(ref _riserDegrees, value);
    }

    /// <summary>
    /// This is null when the edited limits are valid. CanSave requires it to be null, so invalid
    /// angles block saving but not editing.
    /// </summary>
    public string? PipeAngleLimitsProblem => EditedPipeAngleLimits.Problem;

    public bool HasPipeAngleLimitsProblem => PipeAngleLimitsProblem is not null;

    /// <summary>
    /// A new PipeAngleLimits is built on each read, and IsDirty compares it with the saved limits
    /// using the type's != operator.
    /// </summary>
    private PipeAngleLimits EditedPipeAngleLimits => new()
    {
        FlatDegrees = FlatDegrees,
        SlopedDegrees = SlopedDegrees,
        RiserDegrees = RiserDegrees
    };

    /// <summary>
    /// CallerMemberName supplies the calling property's name, for example FlatDegrees, so the
    /// correct change notification is raised for whichever field is passed by ref.
    /// </summary>
    private void SetPipeAngle(ref double field, double value, [CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
        {
            return;
        }

        OnPropertyChanged(nameof(PipeAngleLimitsProblem));
        OnPropertyChanged(nameof(HasPipeAngleLimitsProblem));
        OnPropertyChanged(nameof(IsDirty));
        RaiseCommandStates();
    }

    /// <summary>
    /// Assigning through the properties, not the fields, raises the change notifications and
    /// revalidates the limits. Load sets the saved limits before calling this, so IsDirty is
    /// checked against the new baseline.
    /// </summary>
    private void ShowPipeAngleLimits(PipeAngleLimits limits)
    {
        FlatDegrees = limits.FlatDegrees;
        SlopedDegrees = limits.SlopedDegrees;
        RiserDegrees = limits.RiserDegrees;
    }

    /// <summary>
    /// IsDirty is computed on every read and never stored, so every setter and host callback that
    /// can change it raises its notification by hand.
    /// </summary>
    public bool IsDirty =>
        SelectedLeaderAttachmentSides != _savedLeaderAttachmentSides
        || AvoidViewMarkers != _savedAvoidViewMarkers
        || EditedPipeAngleLimits != _savedPipeAngleLimits
        || TagOrientation.IsDirty
        || DuctInsideLayout.IsDirty
        || DuctTagRules.IsDirty
        || SecondaryGroupLayout.IsDirty;

    /// <summary>
    /// For example, after a failed load _canSaveLoadedDocument is false, so CanSave stays false
    /// whatever the user changes.
    /// </summary>
    public bool CanSave => !IsSaving && _canSaveLoadedDocument && IsDirty && PipeAngleLimitsProblem is null;

    public bool CanEdit => !IsSaving && _canSaveLoadedDocument;

    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            // Changing IsSaving refreshes CanSave and CanEdit, which disables editing and both
            // commands while Save runs.
            if (!SetProperty(ref _isSaving, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(CanEdit));
            RaiseCommandStates();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set
        {
            if (!SetProperty(ref _hasError, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanSave));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Load is public, so calling it again after a failed load restores editing once the file can
    /// be read.
    /// </summary>
    public void Load()
    {
        // Only InvalidOperationException, IOException and UnauthorizedAccessException are caught;
        // any other exception escapes Load, and the constructor with it.
        try
        {
            var settings = _store.LoadOrCreate();
            // Validate runs before any field is assigned, so a document that fails validation with
            // a caught exception is handled entirely by the catch.
            settings.Validate();
            _loadedSettings = settings;

            _savedLeaderAttachmentSides = settings.LeaderAttachmentSides;
            SelectedLeaderAttachmentSides = settings.LeaderAttachmentSides;
            _savedAvoidViewMarkers = settings.AvoidViewMarkers;
            AvoidViewMarkers = settings.AvoidViewMarkers;
            _savedPipeAngleLimits = settings.PipeAngleLimits;
            ShowPipeAngleLimits(settings.PipeAngleLimits);

            TagOrientation.Load(settings);
            DuctInsideLayout.Load(settings);
            DuctTagRules.Load(settings);
            SecondaryGroupLayout.Load(settings);

            // _canSaveLoadedDocument is a plain field, so the CanEdit notification has to be
            // raised by hand.
            _canSaveLoadedDocument = true;
            OnPropertyChanged(nameof(CanEdit));
            HasError = false;
            StatusText = "Global settings loaded.";
            OnPropertyChanged(nameof(IsDirty));
            RaiseCommandStates();
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or IOException
            or UnauthorizedAccessException)
        {
            /* A corrupt or unreadable file does not block the page: it falls back
               to the defaults and empty pickers. */
            _loadedSettings = new GlobalGalvotoSettings();

            // The fallback values go into both the saved and the live fields, so these top-level
            // values do not count as unsaved edits.
            _savedLeaderAttachmentSides = LeaderAttachmentSides.LeftRightOnly;
            SelectedLeaderAttachmentSides = LeaderAttachmentSides.LeftRightOnly;
            _savedAvoidViewMarkers = false;
            AvoidViewMarkers = false;
            _savedPipeAngleLimits = PipeAngleLimits.Default;
            ShowPipeAngleLimits(PipeAngleLimits.Default);
            TagOrientation.Load(null);
            DuctInsideLayout.Load(null);
            DuctTagRules.Load(null);
            SecondaryGroupLayout.Load(null);

            /* The text names the file and every control is disabled. There is no
               Retry: a file that failed to load has to be deleted and recreated. */
            _canSaveLoadedDocument = false;
            OnPropertyChanged(nameof(CanEdit));
            HasError = true;
            StatusText = "Galvoto could not read the global settings file and will use left and right leaders only and let tags sit over view markers, with the default pipe angles. "
                + $"Delete '{_settingsFilePath}' and try again; Galvoto will recreate it. "
                + "If the problem continues, contact Galvoto support. "
                + $"Details: {exception.Message}";
            OnPropertyChanged(nameof(IsDirty));
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Each live value is reset to its baseline through its property setter, so notifications and
    /// command states refresh; the file is not read again.
    /// </summary>
    public void DiscardChanges()
    {
        SelectedLeaderAttachmentSides = _savedLeaderAttachmentSides;
        AvoidViewMarkers = _savedAvoidViewMarkers;
        ShowPipeAngleLimits(_savedPipeAngleLimits);
        TagOrientation.DiscardChanges();
        DuctInsideLayout.DiscardChanges();
        DuctTagRules.DiscardChanges();
        SecondaryGroupLayout.DiscardChanges();
    }

    /* Writes the whole settings document, starting from a copy of what was
       loaded, so keys this page does not edit are kept. */
    private void Save()
    {
        // CanSave is checked again on entry, so the command's action does nothing when saving is
        // not allowed.
        if (!CanSave)
        {
            return;
        }

        IsSaving = true;

        try
        {
            var settings = _loadedSettings.Copy();
            settings.LeaderAttachmentSides = SelectedLeaderAttachmentSides;
            settings.AvoidViewMarkers = AvoidViewMarkers;
            settings.PipeAngleLimits = EditedPipeAngleLimits;
            // Each picker writes its own selection into the copy.
            TagOrientation.WriteTo(settings);
            DuctInsideLayout.WriteTo(settings);
            DuctTagRules.WriteTo(settings);
            SecondaryGroupLayout.WriteTo(settings);

            /* Disk before the live config, so a failed write leaves the previous
               values in use. */
            _store.Save(settings);
            _configService.UpdateGlobalSettings(settings);

            // The baselines move only after the file write and the live update both succeed, so a
            // failure keeps the page dirty with the edits intact.
            _loadedSettings = settings;
            _savedLeaderAttachmentSides = SelectedLeaderAttachmentSides;
            _savedAvoidViewMarkers = AvoidViewMarkers;
            _savedPipeAngleLimits = EditedPipeAngleLimits;
            TagOrientation.MarkSaved();
            DuctInsideLayout.MarkSaved();
            DuctTagRules.MarkSaved();
            SecondaryGroupLayout.MarkSaved();

            HasError = false;
            StatusText = "Global settings saved and are now in use.";
            OnPropertyChanged(nameof(IsDirty));
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or IOException
            or UnauthorizedAccessException)
        {
            // The exception message becomes the status, and the edits and baselines stay as they
            // were, so Save can be tried again.
            HasError = true;
            StatusText = exception.Message;
        }
        finally
        {
            // The finally block clears IsSaving even when an exception is not caught, so the page
            // is re-enabled.
            IsSaving = false;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Pickers report their own outcomes here, so they share the page's status line and error flag.
    /// </summary>
    void IProfilePickerHost.ShowStatus(string text, bool isError)
    {
        HasError = isError;
        StatusText = text;
    }

    void IProfilePickerHost.SaveSettingsNow(Action<GlobalGalvotoSettings> change)
    {
        // A picker calls this for a change that takes effect at once. The change is applied to a
        // copy, which is adopted only after the store write succeeds. An exception from the change
        // or from the store reaches the picker and leaves _loadedSettings unchanged.
        var settings = _loadedSettings.Copy();
        change(settings);
        _store.Save(settings);
        _loadedSettings = settings;
        _configService.UpdateGlobalSettings(settings);
    }

    void IProfilePickerHost.ApplySavedSettings()
    {
        // This pushes the last loaded or saved document to the live config without writing to
        // disk.
        _configService.UpdateGlobalSettings(_loadedSettings);
    }

    void IProfilePickerHost.OnPickerChanged()
    {
        OnPropertyChanged(nameof(IsDirty));
        RaiseCommandStates();
    }

    private void RaiseCommandStates()
    {
        // The null-conditional calls let this run even before the constructor has assigned every
        // command and picker.
        SaveCommand?.RaiseCanExecuteChanged();
        CancelCommand?.RaiseCanExecuteChanged();
        TagOrientation?.RaiseCommandStates();
        DuctInsideLayout?.RaiseCommandStates();
        DuctTagRules?.RaiseCommandStates();
        SecondaryGroupLayout?.RaiseCommandStates();
    }
}
