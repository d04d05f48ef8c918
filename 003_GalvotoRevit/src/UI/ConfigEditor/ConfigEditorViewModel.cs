/*
 * Runs a four-page WPF configuration editor (Presets, Global Settings, Element Setup, Issues)
 * around one in-memory draft of a tag mapping configuration held in a DraftSession. The
 * constructor reads the preset library and loads the active preset's setup, or the first readable
 * one, into the draft. It then builds the child page view models with callbacks back into this
 * class and starts an asynchronous project snapshot read; when that read finishes, the draft is
 * revalidated and the "checking project" lock is lifted. Loads, edits, saves, activations and the
 * generation run all pass through ReplaceDraft or ApplyDraftEdit, RefreshDirtyState and
 * PublishDraftReport, which keep IsDirty, the Issues list, the status banner and command
 * enablement in step. A counter that only ever increases, _editorStateVersion, lets a long
 * generation run notice that the editor changed under it and discard its result. Dispose cancels
 * the shared lifetime token and any generation still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Compute.Configuration.MappingCascade;
using Galvoto.Compute.Progress;
using Galvoto.Revit.UI.Progress;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Validation;
using Galvoto.Revit.UI.ConfigEditor.Validation;
using Galvoto.Revit.UI.ConfigEditor.Hosting;
using Galvoto.Revit.UI.ConfigEditor.Previews;
using System.Windows.Threading;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Revit.Auth;
using Galvoto.Revit.UI;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Disposable because it owns _lifetime, the cancellation source and progress window of a running
/// generation, and the element setup previews. Every await in this class checks _isDisposed
/// afterwards, so continuations that finish after Dispose stop touching the UI.
/// </summary>
public sealed class ConfigEditorViewModel : ObservableObject, IDisposable
{
    // Activation projects presets through the editor's own read-only project
    // adapter and the ambient cancellation token. No Revit modal operation or
    // external command context is created while this view model is latent.
    private readonly IConfigService _configService;
    private readonly GlobalSettingsViewModel _globalSettingsViewModel;
    private readonly ITagMappingConfigurationFileStore _configFileStore;
    private readonly ITagMappingLocator _tagMappingLocator;
    private readonly IRevitTagMappingPathService _pathService;
    private readonly ITagMappingPresetRepository _presetRepository;
    private readonly IConfigEditorProject _project;
    private readonly ElementSetupPreviews<ImageSource>? _elementSetupPreviews;
    /// <summary>
    /// Null whenever no editable config is loaded. DraftTagMapping, CurrentProjectFacts and the
    /// validation report are all read through it, so a null session shows up everywhere as a "Draft
    /// config missing" issue.
    /// </summary>
    private DraftSession? _draftSession;
    /// <summary>
    /// One token source shared by every project read and preset activation the editor starts.
    /// Dispose cancels it, so those awaits can end early instead of outliving the window.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Unknown until the open-time read finishes. New draft sessions are created against whatever
    /// snapshot is current, and ApplyProjectSnapshot pushes later snapshots into the existing
    /// session.
    /// </summary>
    private ProjectSnapshot _projectSnapshot = ProjectSnapshot.Unknown;
    private readonly IAuthSessionManager _sessionManager;
    private readonly AuthenticationGate _authenticationGate;
    private readonly ElementSetupViewModel _elementSetupViewModel;
    private PresetsViewModel _presetsViewModel;
    private readonly IssuesViewModel _issuesViewModel;
    private PageViewModel _selectedPage = null!;
    /// <summary>
    /// The preset the runtime currently uses, as opposed to _editingPresetId, the preset the draft
    /// came from. They differ after the owner opens another preset's setup. IsDraftAlreadyApplied
    /// and the reapply-after-save rule both compare the two ids without regard to case.
    /// </summary>
    private string? _activePresetId;
    private string? _editingPresetId;
    /// <summary>
    /// HVAC is also what DomainFor falls back to when a preset id is blank or cannot be found.
    /// </summary>
    private TagMappingPresetDomain _editingPresetDomain = TagMappingPresetDomain.HVAC;
    /// <summary>
    /// Where Back leads from the Issues page. It is recorded each time the editor navigates to
    /// Issues.
    /// </summary>
    private ConfigEditorBackDestination _issuesReturnDestination = ConfigEditorBackDestination.ElementSetup;
    /// <summary>
    /// Stays null until the open-time validation computes it; PresetsViewModel reads it through a
    /// callback.
    /// </summary>
    private ActiveConfigHealth? _activeConfigHealthOnOpen;
    private string _statusText = string.Empty;
    private string _editingPresetName = "No preset";
    private PresetApplyStatus _status = PresetApplyStatus.Info;
    private bool _isDirty;
    private bool _hasBlockingIssues;
    private bool _isSaving;
    private bool _isApplying;
    private bool _isRefreshingProjectData;
    private bool _isGeneratingStartupBooster;
    /// <summary>
    /// Incremented by every draft replacement and edit, and whenever the editing preset's id, name
    /// or domain changes. A generation run captures it before its long await and discards its
    /// result if the value has moved.
    /// </summary>
    private long _editorStateVersion;
    /// <summary>
    /// Non-null only while a generation run is in progress. It also serves as the run's identity,
    /// so EndStartupBoosterRun and the staleness check act only for the run that owns it.
    /// </summary>
    private CancellationTokenSource? _startupBoosterCancellation;
    private StartupBoosterProgressWindowSession? _startupBoosterProgressWindow;
    private bool _isCheckingProject;
    private bool _isDisposed;
    /// <summary>
    /// A load failure handed in by the caller. It is shown only after the open-time project check,
    /// as a banner plus a queued prompt.
    /// </summary>
    private readonly ConfigurationFileFailure? _activeMappingFailure;
    // Set when a load-time failure cannot be shown yet: the project check
    // (and its banner) is still running, so the message is held here and
    // shown after the editor's first paint, when the banner has resolved.
    private Action? _pendingPrompt;

    // Shown as the status text while the editor is asking the Revit project
    // which families and tags it holds, which can take a few seconds.
    private const string CheckingProjectStatusText =
        "Checking which families and tags exist in this project. This might take a few seconds.";

    // Any callback the editor wires to a UI event is wrapped in this: a
    // throw during paint synchronously kills the host process, so instead
    // it shows the message on the page the asker is already on.
    private void RunDeferred(string operation, Action action) =>
        SafeCallback.Run("ConfigEditor." + operation, action, message => StatusText = message);

    /// <summary>
    /// Async counterpart of RunDeferred: the task is started and not awaited, and any failure it
    /// throws is written to StatusText.
    /// </summary>
    private void FireDeferred(string operation, Func<Task> action) =>
        SafeCallback.FireAndForget("ConfigEditor." + operation, action, message => StatusText = message);

    /// <summary>
    /// Raised only by CancelEditor, and only after ConfirmClose returns true.
    /// </summary>
    public event Action? RequestClose;

    public ConfigEditorViewModel(
        IConfigService configService,
        IGlobalGalvotoSettingsStore globalSettingsStore,
        IProfileStore<TagOrientationProfile> tagOrientationProfileStore,
        IProfileStore<DuctInsideLayoutProfile> ductInsideLayoutProfileStore,
        IProfileStore<DuctTagRulesProfile> ductTagRulesProfileStore,
        IProfileStore<SecondaryGroupLayoutProfile> secondaryGroupLayoutProfileStore,
        ITagMappingPresetRepository presetRepository,
        ITagMappingLocator tagMappingLocator,
        IRevitTagMappingPathService pathService,
        ITagMappingConfigurationFileStore configFileStore,
        IConfigEditorProject project,
        IAuthSessionManager sessionManager,
        AuthenticationGate authenticationGate,
        ConfigurationFileFailure? activeMappingFailure = null,
        ElementSetupPreviews<ImageSource>? elementSetupPreviews = null)
    {
        _activeMappingFailure = activeMappingFailure;
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        if (globalSettingsStore == null) throw new ArgumentNullException(nameof(globalSettingsStore));
        if (tagOrientationProfileStore == null) throw new ArgumentNullException(nameof(tagOrientationProfileStore));
        if (ductInsideLayoutProfileStore == null) throw new ArgumentNullException(nameof(ductInsideLayoutProfileStore));
        if (ductTagRulesProfileStore == null) throw new ArgumentNullException(nameof(ductTagRulesProfileStore));
        if (secondaryGroupLayoutProfileStore == null) throw new ArgumentNullException(nameof(secondaryGroupLayoutProfileStore));
        _configFileStore = configFileStore ?? throw new ArgumentNullException(nameof(configFileStore));
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _authenticationGate = authenticationGate ?? throw new ArgumentNullException(nameof(authenticationGate));
        _presetRepository = presetRepository ?? throw new ArgumentNullException(nameof(presetRepository));
        _tagMappingLocator = tagMappingLocator ?? throw new ArgumentNullException(nameof(tagMappingLocator));
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        // The commands must exist before LoadDefaultEditingPreset runs below. That load calls
        // SetEditingPreset, which reaches RaiseCommandStates, and RaiseCommandStates casts every
        // command to DelegateCommand.
        SaveOnlyCommand = new DelegateCommand(BeginSaveDraftOnly, CanSaveOnly);
        SaveAndApplyCommand = new DelegateCommand(BeginSaveAndApplyDraft, CanSaveAndApply);
        // Every footer command is disabled while IsFooterBusy, which includes the open-time
        // project check started at the end of the constructor.
        CancelCommand = new DelegateCommand(CancelEditor, () => !IsFooterBusy);
        RefreshProjectDataCommand = new DelegateCommand(BeginRefreshProjectData, () => !IsFooterBusy);
        StartupBoosterCommand = new DelegateCommand(BeginGenerateStartupBooster, () => !IsFooterBusy);
        // Back is enabled only where the page header shows, which means anywhere except Presets.
        BackCommand = new DelegateCommand(GoBack, () => ShowPageHeader && !IsFooterBusy);
        GoToIssuesCommand = new DelegateCommand(GoToIssues, () => IsElementSetupPage && !IsFooterBusy);

        // The profile stores are not kept as fields. They go only to this view model and to the
        // two modal editors it can open through the lambdas, and CancelGlobalSettings is its way
        // back to Presets.
        _globalSettingsViewModel = new GlobalSettingsViewModel(
            globalSettingsStore,
            configService,
            tagOrientationProfileStore,
            ductInsideLayoutProfileStore,
            ductTagRulesProfileStore,
            secondaryGroupLayoutProfileStore,
            _pathService.GlobalSettingsPath,
            CancelGlobalSettings,
            profile => EditTagOrientationProfile(profile, tagOrientationProfileStore),
            profile => EditDuctTagRulesProfile(profile, ductTagRulesProfileStore),
            new ProfileTransferDialogs());
        // Picking an issue calls NavigateToIssueTarget, which may repair the draft before it
        // navigates.
        _issuesViewModel = new IssuesViewModel(NavigateToIssueTarget);

        // Read first so LoadDefaultEditingPreset can prefer the active preset. A damaged active
        // selector yields null, and the first readable preset is used instead.
        _activePresetId = GetActivePresetIdSafely();
        // The library is read once and the same result goes both to the initial load and to
        // PresetsViewModel, so both start from one listing.
        var presetLibraryRead = presetRepository.ReadLibrary();
        // Runs while _elementSetupViewModel and _presetsViewModel are still null. That is why
        // ReplaceDraft is told not to refresh Element Setup, why DomainFor falls back to the
        // repository, and why the unclassified residual is returned here and restored after
        // Element Setup exists.
        var initialResidual = LoadDefaultEditingPreset(presetLibraryRead);
        // Element Setup gets the current draft and ApplyDraftEdit for its edits. The name,
        // snapshot and report are getters rather than values, so it always reads the live session
        // even after the draft is replaced.
        _elementSetupViewModel = new ElementSetupViewModel(
            DraftTagMapping,
            ApplyDraftEdit,
            () => PublishDraftReport(),
            () => EditingPresetName,
            () => _draftSession?.Snapshot ?? ProjectSnapshot.Unknown,
            () => _draftSession?.Report,
            _editingPresetDomain,
            elementSetupPreviews);
        _elementSetupPreviews = elementSetupPreviews;
        RestoreUnclassifiedResidual(initialResidual);
        // The footer stays locked and the status reads "checking" until
        // ValidateActiveConfigurationOnOpenAsync clears these in its finally block.
        IsCheckingProject = true;
        StatusText = CheckingProjectStatusText;
        Status = PresetApplyStatus.Info;
        // The first lambda validates the runtime's active config, not the draft. Activation runs
        // through the read-only project adapter with the lifetime token, and results flow back
        // through HandlePresetApplyResult and HandlePresetActivated.
        _presetsViewModel = new PresetsViewModel(
            presetRepository,
            configFileStore,
            config =>
            {
                // The active config is validated against that domain's own
                // catalog; its domain is decided by the preset ids this
                // editor already tracks, not by lengthening the library port.
                var domain = DomainFor(_activePresetId);
                return ConfigEditorIssueAdapter.ToConfigEditorIssues(
                    ConfigValidator.Validate(config, FactsForDomain(domain)), domain);
            },
            () => _configService.Current.SavedTagMapping,
            () => _activeConfigHealthOnOpen,
            ConfirmApplyPreset,
            (presetId, projectIssuePolicy) =>
                _project.ActivatePresetAsync(presetId, projectIssuePolicy, _lifetime.Token),
            HandlePresetApplyResult,
            HandlePresetActivated,
            (presetId, presetName, validateAgainstProject) =>
                EditPresetSetup(presetId, presetName, validateAgainstProject),
            OpenPresetIssues,
            HandlePresetRenamed,
            GetCurrentPresetCreatorName,
            NavigateToGlobalSettingsPage,
            presetLibraryRead);
        // Cleared, together with the editor's own flag, when the open-time check finishes.
        _presetsViewModel.IsCheckingProject = true;
        // Removed again in Dispose.
        _presetsViewModel.PropertyChanged += OnPresetsPropertyChanged;
        // Page titles are compared as strings throughout the class: in the Is*Page flags, every
        // NavigateTo* method and NavigateToIssueTarget. A title changed here must change in all of
        // those places.
        Pages = new ObservableCollection<PageViewModel>
        {
            new PageViewModel("Presets", "Manage preset configurations", _presetsViewModel),
            new PageViewModel("Global Settings", "Configure settings shared by every preset", _globalSettingsViewModel),
            new PageViewModel("Element Setup", "Configure element types and instances", _elementSetupViewModel),
            new PageViewModel("Issues", "Review blocking issues and warnings", _issuesViewModel)
        };
        SelectedPage = Pages[0];
        // The constructor returns before the snapshot read completes. The continuation then
        // applies the snapshot, validates, unlocks the footer and shows any queued prompt.
        SafeCallback.FireAndForget(
            "ConfigEditor.ValidateOnOpen",
            ValidateActiveConfigurationOnOpenAsync,
            message => StatusText = message);
    }

    /// <summary>
    /// Bound to the page title. Its setter also tells Element Setup, and the null-conditional call
    /// is needed because the first write happens during construction.
    /// </summary>
    public string EditingPresetName
    {
        get => _editingPresetName;
        private set
        {
            if (SetProperty(ref _editingPresetName, value)) _elementSetupViewModel?.NotifyEditingPresetChanged();
        }
    }

    /// <summary>
    /// Chooses the preset whose id matches the active id, ignoring case, or else the first readable
    /// library entry; unreadable entries are skipped. It returns that preset's unclassified
    /// residual for the caller to restore. For example, an active id missing from the library falls
    /// back to the first entry, and an empty library leaves no preset and no draft.
    /// </summary>
    private IReadOnlyList<TagMappingPresetUnclassifiedElement> LoadDefaultEditingPreset(PresetLibraryReadResult library)
    {
        try
        {
            // Converted to an exception so that an unavailable library takes the same
            // banner-and-prompt path as a failed setup load.
            if (library is PresetLibraryReadResult.Unavailable unavailable)
                throw new ConfigurationFileException(unavailable.Failure);
            var presets = ((PresetLibraryReadResult.Listed)library).Entries
                .OfType<PresetLibraryEntry.Readable>()
                .Select(entry => entry.Preset)
                .ToList();
            var preset = !string.IsNullOrWhiteSpace(_activePresetId)
                ? presets.FirstOrDefault(item => string.Equals(item.Id, _activePresetId, StringComparison.OrdinalIgnoreCase))
                : null;
            preset ??= presets.FirstOrDefault();
            if (preset == null)
            {
                SetEditingPreset((string?)null, null);
                ReplaceDraft(null, refreshElementSetup: false);
                return Array.Empty<TagMappingPresetUnclassifiedElement>();
            }
            var setup = _presetRepository.LoadPresetSetup(preset.Id);
            SetEditingPreset(preset.Id, preset.Name, preset.Domain);
            ReplaceDraft(setup.Config, refreshElementSetup: false);
            return setup.UnclassifiedElements;
        }
        catch (ConfigurationFileException failure)
        {
            // The reason leads the banner and the modal repeats it, so they
            // share the one message.
            SetEditingPreset((string?)null, null);
            ReplaceDraft(null, refreshElementSetup: false);
            // The draft was just cleared, so HandlePresetApplyResult puts this message in the
            // status pill instead of revalidating a draft.
            HandlePresetApplyResult(PresetApplyResult.ConfigUnavailable(failure.Failure.Message));
            // Queued rather than shown: the project check banner is still up
            // while this load runs, and would hide a message raised now.
            QueuePrompt(() => PresetsViewModel.ShowConfigurationFailureMessage(failure.Failure));
            return Array.Empty<TagMappingPresetUnclassifiedElement>();
        }
        catch (InvalidOperationException)
        {
            // Read before SetEditingPreset resets the name to "No preset". It holds the failing
            // preset's name only if the throw came after SetEditingPreset ran; a throw from
            // LoadPresetSetup leaves the earlier name.
            var presetName = EditingPresetName;
            SetEditingPreset((string?)null, null);
            ReplaceDraft(null, refreshElementSetup: false);
            HandlePresetApplyResult(PresetApplyResult.ConfigDamaged(presetName));
            QueueCouldNotUsePrompt(presetName);
            return Array.Empty<TagMappingPresetUnclassifiedElement>();
        }
    }

    /// <summary>
    /// Returns true only when the setup has loaded and Element Setup is showing. OpenPresetIssues
    /// relies on that result before it moves on to Issues.
    /// </summary>
    private bool EditPresetSetup(
        string presetId,
        string presetName,
        bool validateAgainstProject = true)
    {
        try
        {
            if (IsDirty
                && !ConfirmDiscardChanges("Open another preset setup and discard unsaved changes?"))
            {
                HandlePresetApplyResult(PresetApplyResult.Info("Edit setup cancelled."));
                return false;
            }
            // Loaded before SetEditingPreset, so a failed load leaves the current draft and
            // editing preset exactly as they were.
            var setup = _presetRepository.LoadPresetSetup(presetId);
            SetEditingPreset(presetId, presetName);
            // validateAgainstProject decides whether the new draft's report is published straight
            // away.
            ReplaceSetup(setup, validateAgainstProject);
            NavigateToElementSetupPage();
            return true;
        }
        catch (ConfigurationFileException failure)
        {
            // Reason first: it is what the owner can act on, and the
            // modal repeats it, so they share the one message.
            HandlePresetApplyResult(PresetApplyResult.ConfigUnavailable(failure.Failure.Message));
            PresetsViewModel.ShowConfigurationFailureMessage(failure.Failure);
            return false;
        }
        catch (InvalidOperationException)
        {
            // The same notice the banner and the modal both use.
            HandlePresetApplyResult(PresetApplyResult.ConfigDamaged(presetName));
            PresetsViewModel.ShowCouldNotApplyMessage(presetName);
            return false;
        }
    }

    /// <summary>
    /// Back from Issues returns to Presets here, because the owner came from the preset list.
    /// </summary>
    private void OpenPresetIssues(string presetId, string presetName)
    {
        if (!EditPresetSetup(presetId, presetName)) return;
        NavigateToIssuesPageUnconditionally(ConfigEditorBackDestination.Presets);
    }

    /// <summary>
    /// An activated preset becomes both the active and the editing preset. Its setup replaces the
    /// draft without publishing a report.
    /// </summary>
    private void HandlePresetActivated(
        string presetId,
        string presetName,
        TagMappingPresetSetup setup)
    {
        _activePresetId = presetId;
        SetEditingPreset(presetId, presetName);
        ReplaceSetup(setup);
    }

    /// <summary>
    /// Order matters. RefreshDirtyState compares the residual as well as the config, so it must run
    /// after the residual is restored. The dirty check inside ReplaceDraft sees the old residual;
    /// this final call is the one that settles IsDirty.
    /// </summary>
    private void ReplaceSetup(TagMappingPresetSetup setup, bool validateDraft = false)
    {
        _elementSetupViewModel.ClearGenerationState();
        ReplaceDraft(setup.Config, validateDraft: validateDraft);
        RestoreUnclassifiedResidual(setup.UnclassifiedElements);
        RefreshDirtyState();
    }

    private void RestoreUnclassifiedResidual(IReadOnlyList<TagMappingPresetUnclassifiedElement> elements) =>
        _elementSetupViewModel.ReplaceUnclassifiedResidual(elements.Select(ToUnclassifiedSeed).ToArray());

    /// <summary>
    /// Writes only the unclassified list to the editing preset and leaves its config alone. It
    /// returns false when no preset is being edited or the write failed; a failure goes to the
    /// banner without moving to Issues.
    /// </summary>
    private bool TryPersistUnclassifiedResidual(IReadOnlyList<UnclassifiedElementSeed> seeds)
    {
        if (string.IsNullOrWhiteSpace(_editingPresetId)) return false;
        try
        {
            var elements = seeds.Select(ToPresetUnclassifiedElement).ToArray();
            _presetRepository.SavePresetUnclassifiedElements(_editingPresetId, elements);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or System.IO.IOException
                or UnauthorizedAccessException)
        {
            HandlePresetApplyResult(
                PresetApplyResult.Issue(exception.Message) with { NavigateToIssues = false });
            return false;
        }
    }

    /// <summary>
    /// Pairs the given config with the residual currently held by Element Setup. This is the shape
    /// saved to disk and compared in RefreshDirtyState.
    /// </summary>
    private TagMappingPresetSetup CurrentPresetSetup(TagMappingConfiguration config) =>
        new(
            config,
            _elementSetupViewModel.SnapshotUnclassifiedResidual()
                .Select(ToPresetUnclassifiedElement)
                .ToArray());

    /// <summary>
    /// Field-for-field copy between the element shape the preset stores and the seed shape Element
    /// Setup uses; ToUnclassifiedSeed below is the reverse.
    /// </summary>
    private static TagMappingPresetUnclassifiedElement ToPresetUnclassifiedElement(
        UnclassifiedElementSeed seed) =>
        new(seed.ElementGroup, seed.FamilyName, seed.TypeName, seed.UsageCount, seed.Rationale);

    private static UnclassifiedElementSeed ToUnclassifiedSeed(TagMappingPresetUnclassifiedElement element) =>
        new(element.ElementGroup, element.FamilyName, element.TypeName, element.UsageCount, element.Rationale);

    /// <summary>
    /// A rename matters to the editor only when it hits the preset being edited, matched without
    /// regard to case.
    /// </summary>
    private void HandlePresetRenamed(string presetId, string presetName)
    {
        if (!string.Equals(presetId, _editingPresetId, StringComparison.OrdinalIgnoreCase)) return;
        SetEditingPreset(presetId, presetName);
    }

    /// <summary>
    /// Blank ids become null and blank names become "No preset"; names are trimmed. For example ("
    /// ", " Ducts ") gives a null id, the name "Ducts" and the domain HVAC. The state version moves
    /// only if id, name or domain really changed.
    /// </summary>
    private void SetEditingPreset(
        string? presetId,
        string? presetName,
        TagMappingPresetDomain? domain = null)
    {
        var normalizedId = string.IsNullOrWhiteSpace(presetId) ? null : presetId;
        var normalizedName = string.IsNullOrWhiteSpace(presetName) ? "No preset" : presetName!.Trim();
        // An explicit domain wins, as when the default preset loads. Otherwise it is looked up
        // from the id.
        var normalizedDomain = domain ?? DomainFor(normalizedId);
        if (!string.Equals(_editingPresetId, normalizedId, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(EditingPresetName, normalizedName, StringComparison.Ordinal)
            || _editingPresetDomain != normalizedDomain)
        {
            _editorStateVersion++;
        }
        _editingPresetId = normalizedId;
        // Property, not field: the title follows this, and a field write
        // would leave it showing the previous preset's name.
        EditingPresetName = normalizedName;
        _editingPresetDomain = normalizedDomain;
        RefreshNavigationState();
    }

    /// <summary>
    /// Looks in the loaded preset summaries first, then in a fresh repository listing, then falls
    /// back to HVAC. During construction _presetsViewModel is null, so the repository lookup is
    /// what runs.
    /// </summary>
    private TagMappingPresetDomain DomainFor(string? presetId)
    {
        if (string.IsNullOrWhiteSpace(presetId)) return TagMappingPresetDomain.HVAC;
        var loadedSummary = _presetsViewModel?.Presets.FirstOrDefault(
            preset => string.Equals(preset.Id, presetId, StringComparison.OrdinalIgnoreCase));
        if (loadedSummary != null) return loadedSummary.Domain;
        try
        {
            // Bounded by the library's preset count, each read no more
            // expensive than the editing preset's own load already is.
            return _presetRepository.ListPresets()
                .FirstOrDefault(entry => string.Equals(entry.Id, presetId, StringComparison.OrdinalIgnoreCase))
                ?.Domain ?? TagMappingPresetDomain.HVAC;
        }
        catch (InvalidOperationException)
        {
            return TagMappingPresetDomain.HVAC;
        }
    }

    private ProjectFacts FactsForDomain(TagMappingPresetDomain domain) => CurrentProjectFacts;

    public ElementSetupViewModel ElementSetup => _elementSetupViewModel;

    public IssuesViewModel IssuesPage => _issuesViewModel;

    /// <summary>
    /// Null whenever there is no draft session.
    /// </summary>
    public TagMappingConfiguration? DraftTagMapping => _draftSession?.Draft;

    /// <summary>
    /// Scope normalization comes first, then legacy fabrication rows are expanded against the
    /// current snapshot. Saved configs go through the same step in the dirty checks, so draft and
    /// saved copy are compared in the same form.
    /// </summary>
    private TagMappingConfiguration? NormalizeEditableConfig(TagMappingConfiguration? config) =>
        FabricationConfigMigration.ExpandLegacyRows(
            ConfigEditorMappingScope.Normalize(config, _editingPresetDomain),
            _projectSnapshot);

    /// <summary>
    /// Used for loads from disk or the runtime. It always bumps the version, recomputes dirty state
    /// against what is saved, and can reload Element Setup and publish the report. The
    /// null-conditional call covers the construction-time load.
    /// </summary>
    private void ReplaceDraft(TagMappingConfiguration? draft, bool refreshElementSetup = true, bool validateDraft = false)
    {
        _editorStateVersion++;
        SetDraft(NormalizeEditableConfig(draft));
        RefreshDirtyState();
        if (refreshElementSetup) _elementSetupViewModel?.ReloadDraft(DraftTagMapping, _editingPresetDomain);
        if (validateDraft) PublishDraftReport();
        RaiseCommandStates();
    }

    /// <summary>
    /// Used for edits coming from Element Setup. There is no legacy expansion and no ReloadDraft,
    /// because Element Setup produced this draft; the edit is marked dirty unconditionally and
    /// always revalidated.
    /// </summary>
    private void ApplyDraftEdit(TagMappingConfiguration? draft)
    {
        _editorStateVersion++;
        SetDraft(ConfigEditorMappingScope.Normalize(draft, _editingPresetDomain));
        SetDirtyState(true);
        PublishDraftReport();
    }

    /// <summary>
    /// The existing session is kept when the domain is unchanged, so its snapshot and facts carry
    /// over. A new session is created when there is none or the editing domain differs.
    /// </summary>
    private void SetDraft(TagMappingConfiguration? draft)
    {
        if (draft == null)
        {
            _draftSession = null;
            OnPropertyChanged(nameof(DraftTagMapping));
            return;
        }
        if (_draftSession == null || _draftSession.Domain != _editingPresetDomain)
            _draftSession = new DraftSession(draft, _projectSnapshot, _editingPresetDomain);
        else
            _draftSession.UpdateDraft(_ => draft);
        OnPropertyChanged(nameof(DraftTagMapping));
    }

    /// <summary>
    /// Unknown when there is no session, so validation then runs without project facts.
    /// </summary>
    private ProjectFacts CurrentProjectFacts => _draftSession?.Facts ?? ProjectFacts.Unknown;

    /// <summary>
    /// The finally block runs even if the snapshot read throws, so the checking lock can never stay
    /// on. The exception still reaches SafeCallback, which writes it to StatusText.
    /// </summary>
    private async Task ValidateActiveConfigurationOnOpenAsync()
    {
        try
        {
            var snapshot = await _project.ReadSnapshotAsync(_lifetime.Token);
            // Dispose may have run during the await. Leaving here skips both the validation and
            // the UI writes in the finally block.
            if (_isDisposed) return;
            ApplyProjectSnapshot(snapshot);
            ValidateActiveConfigurationOnOpen();
        }
        finally
        {
            if (!_isDisposed)
            {
                IsCheckingProject = false;
                if (_presetsViewModel != null)
                {
                    _presetsViewModel.IsCheckingProject = false;
                    _presetsViewModel.RefreshActiveConfigBlockedState();
                }
                ShowPendingCouldNotUsePromptAfterPaint();
            }
        }
    }

    /// <summary>
    /// ExpandLegacyRows returns the same reference when there is nothing to expand. A different
    /// reference means the new snapshot unlocks an expansion, so the draft is reloaded through
    /// ReplaceDraft, which normalizes it, bumps the version and recomputes dirty state.
    /// </summary>
    private void ApplyProjectSnapshot(ProjectSnapshot snapshot)
    {
        Guard.ThrowIfNull(snapshot);
        _projectSnapshot = snapshot;
        _draftSession?.ApplySnapshot(snapshot);
        var draft = DraftTagMapping;
        if (draft != null && !ReferenceEquals(FabricationConfigMigration.ExpandLegacyRows(draft, snapshot), draft))
            ReplaceDraft(draft);
        _elementSetupViewModel.RefreshProjectSnapshot();
    }

    /// <summary>
    /// The runtime config's health is computed before the draft's issues are published. The
    /// injected load failure goes last, so its banner text replaces the "Ready" or issue-count
    /// status.
    /// </summary>
    private void ValidateActiveConfigurationOnOpen()
    {
        _activeConfigHealthOnOpen = EvaluateActiveRuntimeHealth();

        if (DraftTagMapping == null || _draftSession == null)
        {
            ApplyValidationIssues(new[]
            {
                new ConfigEditorIssue(
                    "Draft config missing",
                    "No editable tag mapping configuration is loaded. Use a preset before editing Element Setup.",
                    "Presets")
            });
        }
        else
        {
            ApplyValidationIssues(
                ConfigEditorIssueAdapter.ToConfigEditorIssues(
                    _draftSession.Report,
                    _draftSession.Domain),
                noIssueMessage: "Ready");
        }

        if (_activeMappingFailure is { } failure)
        {
            HandlePresetApplyResult(PresetApplyResult.ConfigUnavailable(failure.Message));
            // Queued, not shown: the check banner is still up, so a message
            // raised now would land under it and be forgotten as soon as it
            // resolved.
            QueuePrompt(() => PresetsViewModel.ShowConfigurationFailureMessage(failure));
        }
    }

    /// <summary>
    /// IsPageLocked, and with it every footer command, depends on IsApplyingPreset, so only that
    /// property needs a refresh.
    /// </summary>
    private void OnPresetsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        SafeCallback.Run("ConfigEditor.PresetsBusyChanged", () =>
        {
            // The handler changes the save/apply button state, and a throw
            // out of a PropertyChanged handler unwinds into the page write.
            if (e.PropertyName == nameof(PresetsViewModel.IsApplyingPreset)) RaiseCommandStates();
        }, message => StatusText = message);
    }

    /// <summary>
    /// A prompt that repeats the damaged-preset notice, held until after the first paint.
    /// </summary>
    private void QueueCouldNotUsePrompt(string? presetName) =>
        QueuePrompt(() => PresetsViewModel.ShowCouldNotApplyMessage(presetName));

    /// <summary>
    /// Holds one prompt only, and a later call replaces an earlier one. If both the constructor
    /// load and the injected failure queue a prompt, only the failure's prompt is shown.
    /// </summary>
    private void QueuePrompt(Action prompt) => _pendingPrompt = prompt;

    // First paint done means the check-project banner has been replaced by
    // its result, so a message queued while it was up stops being hidden by
    // it. The async continuation has already returned by the time this
    // dispatcher checkpoint runs, so the queued prompt cannot fire again.
    private void ShowPendingCouldNotUsePromptAfterPaint()
    {
        // Cleared before dispatch, so a second call finds nothing to show.
        var prompt = _pendingPrompt;
        if (prompt == null) return;
        _pendingPrompt = null;
        // Background priority sits below Render, so the prompt runs after the pending layout and
        // paint. The disposed check guards against the window closing in between.
        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => RunDeferred(
            "ShowCouldNotApplyPrompt",
            () =>
            {
                if (!_isDisposed) prompt();
            })), DispatcherPriority.Background);
    }

    /// <summary>
    /// Checks the runtime's saved mapping, not the draft, normalized for the active preset's
    /// domain, and counts its blocking issues. A missing config or an InvalidOperationException
    /// reports Unreadable.
    /// </summary>
    private ActiveConfigHealth EvaluateActiveRuntimeHealth()
    {
        try
        {
            var domain = DomainFor(_activePresetId);
            var config = ConfigEditorMappingScope.Normalize(_configService.Current.SavedTagMapping, domain);
            if (config == null) return ActiveConfigHealth.Unreadable;
            TryValidateConfiguration(
                config,
                FactsForDomain(domain),
                domain,
                out var issues);

            return new ActiveConfigHealth(
                false,
                issues.Count(issue => issue.Severity == ConfigIssueSeverity.Blocking));
        }
        catch (InvalidOperationException)
        {
            return ActiveConfigHealth.Unreadable;
        }
    }

    public ObservableCollection<PageViewModel> Pages { get; }

    public PageViewModel SelectedPage
    {
        get => _selectedPage;
        set
        {
            if (SetProperty(ref _selectedPage, value))
            {
                RefreshNavigationState();
            }
        }
    }

    /// <summary>
    /// These four flags compare against the same titles used to build Pages; a null SelectedPage
    /// makes all of them false.
    /// </summary>
    public bool IsPresetsPage => SelectedPage?.Title == "Presets";

    public bool IsGlobalSettingsPage => SelectedPage?.Title == "Global Settings";

    public bool IsElementSetupPage => SelectedPage?.Title == "Element Setup";

    public bool IsIssuesPage => SelectedPage?.Title == "Issues";

    /// <summary>
    /// Switches HVAC sheets between individual tags and space-filling
    /// fabrication parts. Fabrication presets always use parts, so the
    /// switch deliberately hides outside the per-preset HVAC tree instead
    /// of presenting a control whose value the save would discard.
    /// </summary>
    public bool ShowPlacementStyleSwitch =>
        IsElementSetupPage && _editingPresetDomain == TagMappingPresetDomain.HVAC;

    /// <summary>
    /// The per-preset tree (Element Setup → Issues) is rendered
    /// as one stepper. Other pages (Presets, Global Settings) live outside
    /// the tree and don't show the stepper.
    /// </summary>
    public bool IsInsidePreset => IsElementSetupPage || IsIssuesPage;

    /// <summary>
    /// The header, and so Back, appears on every page except Presets.
    /// </summary>
    public bool ShowPageHeader => !IsPresetsPage;

    /// <summary>
    /// For example, with the preset "Ducts" the Issues page shows "Issues in Ducts" and Element
    /// Setup shows "Editing Ducts". Presets hides the header, so its title is never seen.
    /// </summary>
    public string PageTitle => IsGlobalSettingsPage
        ? "Global Settings"
        : IsIssuesPage ? $"Issues in {EditingPresetName}" : $"Editing {EditingPresetName}";

    /// <summary>
    /// The issue badge shows only on Element Setup, and only when the Issues page has a count to
    /// show.
    /// </summary>
    public bool ShowIssueCount => IsElementSetupPage && _issuesViewModel.HasIssueCount;

    /// <summary>
    /// Every flag here depends on SelectedPage or the editing preset, so all of them are raised
    /// together. Commands follow because Back, GoToIssues and both saves read these flags.
    /// </summary>
    private void RefreshNavigationState()
    {
        OnPropertyChanged(nameof(IsPresetsPage));
        OnPropertyChanged(nameof(IsGlobalSettingsPage));
        OnPropertyChanged(nameof(IsElementSetupPage));
        OnPropertyChanged(nameof(IsIssuesPage));
        OnPropertyChanged(nameof(IsInsidePreset));
        OnPropertyChanged(nameof(ShowPageHeader));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(ShowIssueCount));
        OnPropertyChanged(nameof(ShowPlacementStyleSwitch));
        RaiseCommandStates();
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            // The same message written twice reaches the status banner
            // exactly once.
            if (string.Equals(_statusText, value, StringComparison.Ordinal)) return;
            _statusText = value;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    public PresetApplyStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool IsDirty
    {
        get => _isDirty;
        private set => SetProperty(ref _isDirty, value);
    }

    /// <summary>
    /// Written only by ReplaceEditorIssues. NavigateToIssuesPage reads it to decide whether to
    /// leave the current page at all.
    /// </summary>
    public bool HasBlockingIssues
    {
        get => _hasBlockingIssues;
        private set
        {
            if (SetProperty(ref _hasBlockingIssues, value))
            {
                ((DelegateCommand)SaveAndApplyCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The Apply text depends on IsApplying only, but both texts are raised here as well.
    /// </summary>
    public bool IsSaving
    {
        get => _isSaving;
        private set
        {
            if (!SetProperty(ref _isSaving, value)) return;
            OnPropertyChanged(nameof(SaveButtonText));
            OnPropertyChanged(nameof(ApplyButtonText));
            RaiseCommandStates();
        }
    }

    public bool IsApplying
    {
        get => _isApplying;
        private set
        {
            if (!SetProperty(ref _isApplying, value)) return;
            OnPropertyChanged(nameof(ApplyButtonText));
            RaiseCommandStates();
        }
    }

    public bool IsRefreshingProjectData
    {
        get => _isRefreshingProjectData;
        private set
        {
            if (!SetProperty(ref _isRefreshingProjectData, value)) return;
            OnPropertyChanged(nameof(RefreshButtonText));
            RaiseCommandStates();
        }
    }

    public bool IsGeneratingStartupBooster
    {
        get => _isGeneratingStartupBooster;
        private set
        {
            if (!SetProperty(ref _isGeneratingStartupBooster, value)) return;
            OnPropertyChanged(nameof(StartupBoosterButtonText));
            RaiseCommandStates();
        }
    }

    public string ApplyButtonText => IsApplying
        ? "Using..."
        : "Save and Use";

    public string SaveButtonText => IsSaving
        ? "Saving..."
        : "Save";

    public string RefreshButtonText => IsRefreshingProjectData
        ? "Refreshing..."
        : "Refresh";

    public string StartupBoosterButtonText => IsGeneratingStartupBooster
        ? "Generating..."
        : "Generate Config";

    public bool IsCheckingProject
    {
        get => _isCheckingProject;
        private set
        {
            if (!SetProperty(ref _isCheckingProject, value)) return;
            RaiseCommandStates();
        }
    }

    /// <summary>
    /// The footer counts as busy while the page is locked, while a generation runs, and during the
    /// open-time project check.
    /// </summary>
    private bool IsFooterBusy => IsPageLocked || IsGeneratingStartupBooster || IsCheckingProject;

    /// <summary>
    /// Locked during a save, an apply, a refresh, or a preset activation started on the Presets
    /// page.
    /// </summary>
    public bool IsPageLocked => IsSaving
        || IsApplying
        || IsRefreshingProjectData
        || (_presetsViewModel?.IsApplyingPreset ?? false);

    public ICommand SaveOnlyCommand { get; }

    public ICommand SaveAndApplyCommand { get; }

    public ICommand CancelCommand { get; }

    public ICommand RefreshProjectDataCommand { get; }

    public ICommand StartupBoosterCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand GoToIssuesCommand { get; }

    /// <summary>
    /// Derived from the signed-in account's email when there is one, otherwise a fixed default.
    /// </summary>
    private string GetCurrentPresetCreatorName()
    {
        var email = _sessionManager.Current?.User?.Email;
        return string.IsNullOrWhiteSpace(email) ? "Galvoto" : AccountDisplay.NameFromEmail(email);
    }

    /// <summary>
    /// A result naming a repair preset, or carrying issues, first loads that preset. With a draft
    /// loaded, a result with issues or a Success or Info status revalidates the draft. Every other
    /// case, such as a Warning without issues or any result with no draft, goes to the status pill.
    /// Only Success clears the Issues list there.
    /// </summary>
    private void HandlePresetApplyResult(PresetApplyResult result)
    {
        if (result.Issues.Count > 0 || !string.IsNullOrWhiteSpace(result.RepairPresetId))
        {
            result = LoadRepairPresetDraft(result);
        }

        var hasDraftIssues = DraftTagMapping != null
            && (result.Issues.Count > 0 || result.Status is PresetApplyStatus.Success or PresetApplyStatus.Info);
        if (hasDraftIssues)
        {
            ApplyDraftIssuesAfterPresetResult(result);
            return;
        }

        // No draft loaded to validate against. A banner without a blocking
        // Issue would strand the footer on "Config unavailable — Save blocked"
        // with no way to surface a detail list, so it belongs in the status
        // pill (see PresetApplyStatus.BlocksCommit).
        StatusText = result.Message;
        Status = result.Status;
        if (result.Status == PresetApplyStatus.Success)
        {
            ReplaceEditorIssues(Array.Empty<ConfigEditorIssue>());
        }
    }

    /// <summary>
    /// For Warning or Issue results the message is dropped here, and the draft's own issues decide
    /// the banner.
    /// </summary>
    private void ApplyDraftIssuesAfterPresetResult(PresetApplyResult result)
    {
        // Only a successful result's message replaces the draft's own
        // validation message ("Ready", "Unsaved changes").
        string? noIssueMessage = result.Status == PresetApplyStatus.Success
            ? result.Message
            : null;
        PublishDraftReport(
            navigateToIssues: result.NavigateToIssues,
            noIssueMessage: noIssueMessage);
    }

    /// <summary>
    /// Loads and opens the repair preset named in the result. If that load fails, the failure is
    /// added to the result's issues instead of being thrown, which sends the caller down the issues
    /// path.
    /// </summary>
    private PresetApplyResult LoadRepairPresetDraft(PresetApplyResult result)
    {
        if (string.IsNullOrWhiteSpace(result.RepairPresetId)) return result;
        try
        {
            var setup = _presetRepository.LoadPresetSetup(result.RepairPresetId);
            SetEditingPreset(result.RepairPresetId, result.RepairPresetName);
            ReplaceSetup(setup);
            return result;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or System.IO.IOException
                or UnauthorizedAccessException)
        {
            var issues = result.Issues.Concat(new[]
            {
                new ConfigEditorIssue(
                    "Repair preset could not be loaded",
                    exception.Message,
                    "Presets")
            }).ToArray();
            return result with { Issues = issues };
        }
    }

    /// <summary>
    /// Missing draft, missing editing preset and blocking issues are checked in that order, and
    /// each stops the save. Saving the active preset reapplies it so the runtime matches disk; any
    /// other preset is reloaded from disk so the draft equals what was written.
    /// </summary>
    private async Task SaveDraftOnlyAsync()
    {
        if (DraftTagMapping == null)
        {
            ApplyValidationIssues(new[]
            {
                new ConfigEditorIssue(
                    "Draft config missing",
                    "No editable tag mapping configuration is loaded.",
                    "Presets")
            }, navigateToIssues: true);
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingPresetId))
        {
            ApplyValidationIssues(new[]
            {
                new ConfigEditorIssue(
                    "Editing preset missing",
                    "Choose a preset to edit before saving setup changes.",
                    "Presets")
            }, navigateToIssues: true);
            return;
        }

        if (!TryGetCurrentDraftIssues(out var blockingIssues))
        {
            ConfirmOpenIssuesForBlockedSave(blockingIssues);
            return;
        }

        try
        {
            var setup = CurrentPresetSetup(DraftTagMapping);
            var summary = _presetRepository.SavePresetSetup(_editingPresetId, setup);
            if (ShouldReapplyAfterSave(_editingPresetId, _activePresetId))
            {
                await ApplySavedPresetAfterSaveAsync(
                    summary.Id,
                    summary.Name,
                    "Saved and in use.");
                return;
            }

            SetEditingPreset(summary.Id, summary.Name);
            _presetsViewModel?.RefreshPresets();
            // Reloading from disk makes the dirty check that ReplaceDraft runs compare the draft
            // with itself, which leaves IsDirty false.
            var saved = _presetRepository.LoadPresetConfig(_editingPresetId);
            ReplaceDraft(saved, validateDraft: true);
            StatusText = "Saved.";
            Status = PresetApplyStatus.Success;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or System.IO.IOException
                or UnauthorizedAccessException)
        {
            HandlePresetApplyResult(
                PresetApplyResult.Issue(exception.Message) with { NavigateToIssues = false });
        }
    }

    /// <summary>
    /// Same guards as SaveDraftOnlyAsync, but the saved preset is always activated afterwards,
    /// whether or not it was active before.
    /// </summary>
    private async Task SaveAndApplyDraftAsync()
    {
        if (DraftTagMapping == null)
        {
            ApplyValidationIssues(new[]
            {
                new ConfigEditorIssue(
                    "Draft config missing",
                    "No editable tag mapping configuration is loaded.",
                    "Presets")
            }, navigateToIssues: true);
            return;
        }

        if (string.IsNullOrWhiteSpace(_editingPresetId))
        {
            ApplyValidationIssues(new[]
            {
                new ConfigEditorIssue(
                    "Editing preset missing",
                    "Choose a preset to edit before saving setup changes.",
                    "Presets")
            }, navigateToIssues: true);
            return;
        }

        if (!TryGetCurrentDraftIssues(out var blockingIssues))
        {
            ConfirmOpenIssuesForBlockedSave(blockingIssues);
            return;
        }

        try
        {
            var setup = CurrentPresetSetup(DraftTagMapping);
            var summary = _presetRepository.SavePresetSetup(_editingPresetId, setup);
            await ApplySavedPresetAfterSaveAsync(
                summary.Id,
                summary.Name,
                "Saved. Revit is now tagging with this preset.");
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
                or System.IO.IOException
                or UnauthorizedAccessException)
        {
            HandlePresetApplyResult(
                PresetApplyResult.Issue(exception.Message) with { NavigateToIssues = false });
        }
    }

    private void BeginSaveDraftOnly()
    {
        // A throw out of the command would leave IsSaving set and the save
        // button disabled for the rest of the session, so the work runs
        // through FireDeferred, which reports failures instead of throwing.
        if (IsFooterBusy) return;
        // The confirmation comes before IsSaving is set, so a declined or blocked prompt leaves no
        // busy state behind.
        if (!ConfirmSaveWithUntaggedSelectors()) return;

        IsSaving = true;
        FireDeferred("Save", async () =>
        {
            try
            {
                await SaveDraftOnlyAsync();
            }
            finally
            {
                IsSaving = false;
            }
        });
    }

    private void BeginSaveAndApplyDraft()
    {
        // Same pattern as BeginSaveDraftOnly, with IsApplying as the flag the finally block
        // clears.
        if (IsFooterBusy) return;
        if (!ConfirmSaveWithUntaggedSelectors()) return;

        IsApplying = true;
        FireDeferred("SaveAndApply", async () =>
        {
            try
            {
                await SaveAndApplyDraftAsync();
            }
            finally
            {
                IsApplying = false;
            }
        });
    }

    /// <summary>
    /// Cancel shares ConfirmClose with the window's own close events.
    /// </summary>
    private void CancelEditor()
    {
        if (!ConfirmClose()) return;
        RequestClose?.Invoke();
    }

    /// <summary>
    /// The same discard confirmation Cancel runs, exposed for the window's
    /// own close events: the title-bar X runs no command, and its native
    /// close closed the surface while the page's close confirmation said
    /// something else entirely. Dirty state on either page counts, since
    /// closing the surface discards both.
    /// </summary>
    public bool ConfirmClose()
    {
        var presetDirty = IsDirty;
        var globalDirty = _globalSettingsViewModel.IsDirty;
        // For example, a dirty preset with clean global settings asks only about the preset
        // changes. If both are clean there is no prompt and closing is allowed.
        string? prompt = (presetDirty, globalDirty) switch
        {
            (true, true) => "Close without saving the preset and global settings changes?",
            (true, false) => "Close without saving the preset changes?",
            (false, true) => "Close without saving the global settings changes?",
            _ => null,
        };
        return prompt == null || ConfirmDiscardChanges(prompt);
    }

    // A selector Revit currently resolves, that no tag rule on its group could
    // ever display. The owner hears about them before saving, and can correct
    // them by hand.
    private bool ConfirmSaveWithUntaggedSelectors()
    {
        // The count comes from the draft's current report. One unbound selector gets the singular
        // message and three get "3 placed elements…".
        var unbound = ConfigEditorViewModelRules.CountSelectorsWithoutTagRules(_draftSession?.Report);
        if (unbound == 0) return true;

        var summary = unbound == 1
            ? "1 placed element has no tag rules yet, so the setup cannot be saved. Give it a tag rule or delete it."
            : $"{unbound} placed elements have no tag rules yet, so the setup cannot be saved. Give each one a tag rule or delete it.";
        var result = MessageBox.Show(
            summary
            + "\n\nOpen the Issues page to review them now?",
            "Elements Without Tag Rules",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            PublishDraftReport();
            NavigateToIssuesPage();
        }

        // False whatever the answer: these selectors always block the save. Yes only publishes the
        // report and opens Issues.
        return false;
    }

    /// <summary>
    /// The issues are published first, so Issues is up to date before the owner can choose to open
    /// it.
    /// </summary>
    private void ConfirmOpenIssuesForBlockedSave(IReadOnlyList<ConfigEditorIssue> issues)
    {
        ApplyValidationIssues(issues);
        var blockingCount = issues.Count(issue => issue.Severity == ConfigIssueSeverity.Blocking);
        var noun = blockingCount == 1 ? "1 blocking issue must be fixed" : $"{blockingCount} blocking issues must be fixed";
        var result = MessageBox.Show(
            noun + " before this can be saved.\n\nOpen the Issues page to review them now?",
            "Could Not Save",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            NavigateToIssuesPage();
        }
    }

    /// <summary>
    /// Opens the orientation table as a blocking modal owned by the current dialog owner and
    /// returns the window's SavedName once the modal closes. EditDuctTagRulesProfile below works
    /// the same way.
    /// </summary>
    private static string? EditTagOrientationProfile(TagOrientationProfile profile,
        IProfileStore<TagOrientationProfile> store)
    {
        var window = new TagOrientationTableWindow(
            (dialogs, close) => new TagOrientationTableViewModel(profile, store, dialogs, close));
        RevitDialogHelper.ShowDialogWithOwner(window, DialogOwner.Current, RevitWindowChrome.BlockingDialog);
        return window.SavedName;
    }

    private static string? EditDuctTagRulesProfile(DuctTagRulesProfile profile,
        IProfileStore<DuctTagRulesProfile> store)
    {
        var window = new DuctTagRulesWindow(
            (dialogs, close) => new DuctTagRulesEditorViewModel(profile, store, dialogs, close));
        RevitDialogHelper.ShowDialogWithOwner(window, DialogOwner.Current, RevitWindowChrome.BlockingDialog);
        return window.SavedName;
    }

    private static bool ConfirmDiscardChanges(string prompt)
    {
        return MessageBox.Show(prompt, "Unsaved Changes", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes;
    }

    /// <summary>
    /// A clean draft applies with no prompt.
    /// </summary>
    private bool ConfirmApplyPreset()
    {
        return !IsDirty || ConfirmDiscardChanges("Use this preset and discard unsaved changes?");
    }

    /// <summary>
    /// Unlike Save, this stays enabled for a clean draft that differs from what the runtime uses.
    /// For example, a clean draft of preset B while A is active leaves Save disabled and Save and
    /// Use enabled.
    /// </summary>
    private bool CanSaveAndApply()
        => DraftTagMapping != null
           && !string.IsNullOrWhiteSpace(_editingPresetId)
           && IsInsidePreset
           && !IsFooterBusy
           && (IsDirty || !IsDraftAlreadyApplied());

    private bool CanSaveOnly()
        => DraftTagMapping != null
           && !string.IsNullOrWhiteSpace(_editingPresetId)
           && IsInsidePreset
           && !IsFooterBusy
           && IsDirty;

    /// <summary>
    /// True only when the editing preset is the active one and its draft is equivalent to the
    /// runtime's saved mapping after the same normalization. Any read failure counts as not
    /// applied, which keeps Save and Use enabled.
    /// </summary>
    private bool IsDraftAlreadyApplied()
    {
        if (DraftTagMapping == null || string.IsNullOrWhiteSpace(_editingPresetId)) return false;
        if (!string.Equals(_editingPresetId, _activePresetId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        TagMappingConfiguration? saved;
        try
        {
            saved = NormalizeEditableConfig(_configService.Current.SavedTagMapping);
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        return saved != null && _configFileStore.AreEquivalent(DraftTagMapping, saved);
    }

    internal static bool ShouldReapplyAfterSave(string? editingPresetId, string? activePresetId)
        => ConfigEditorViewModelRules.ShouldReapplyAfterSave(editingPresetId, activePresetId);

    /// <summary>
    /// Prefixes the failure message with the preset name and a note that the save did succeed. The
    /// ConfigurationFileException comes back typed as InvalidOperationException, so the callers'
    /// exception filters catch it.
    /// </summary>
    private static InvalidOperationException PresetSavedButNotApplied(
        string presetName,
        ConfigurationFileFailure failure)
    {
        return new ConfigurationFileException(failure with
        {
            Message = $"Your changes to '{presetName}' were saved, but the preset is not in use. "
                      + failure.Message
        });
    }

    /// <summary>
    /// Always activates despite project issues. Any outcome other than Applied throws, and the save
    /// callers turn that into a banner. On success the preset becomes active and editing, the list
    /// refreshes with the blocking count, and the draft is reloaded from disk and revalidated with
    /// the given message.
    /// </summary>
    private async Task ApplySavedPresetAfterSaveAsync(
        string presetId,
        string presetName,
        string noIssueMessage)
    {
        var outcome = await _project.ActivatePresetAsync(
            presetId,
            PresetProjectIssuePolicy.ApplyDespiteIssues,
            _lifetime.Token);
        // A disposed editor skips every later step, and the activation outcome goes unreported.
        if (_isDisposed) return;
        IReadOnlyList<PresetProjectIssue> presetIssues;
        switch (outcome)
        {
            case PresetActivationOutcome.Applied applied:
                presetIssues = applied.Issues;
                break;
            case PresetActivationOutcome.NotApplied notApplied:
                throw notApplied.Failure is { } saveFailure
                    ? PresetSavedButNotApplied(presetName, saveFailure)
                    : new InvalidOperationException($"Preset '{presetName}' could not be applied. {
                        (notApplied.Issues.Count == 0
                            ? "The runtime configuration was not updated."
                            : string.Join(" ", notApplied.Issues.Select(issue => issue.Description)))}");
            case PresetActivationOutcome.RecoveryRequired recoveryRequired:
                throw PresetSavedButNotApplied(presetName, recoveryRequired.Failure);
            default:
                throw new InvalidOperationException("Preset activation returned an unknown outcome.");
        }
        _activePresetId = presetId;
        SetEditingPreset(presetId, presetName);
        _presetsViewModel?.RefreshPresets(new ActiveConfigHealth(false,
            presetIssues.Count(issue => issue.IsBlocking)));
        var saved = _presetRepository.LoadPresetConfig(presetId);
        // Validation is skipped here because PublishDraftReport runs next with the success
        // message.
        ReplaceDraft(saved, validateDraft: false);
        PublishDraftReport(noIssueMessage);
    }

    /// <summary>
    /// Returns true when the report has no blocking issue; warnings still come back in the issues
    /// list.
    /// </summary>
    private static bool TryValidateConfiguration(
        TagMappingConfiguration config,
        ProjectFacts facts,
        TagMappingPresetDomain domain,
        out IReadOnlyList<ConfigEditorIssue> issues)
    {
        var report = ConfigValidator.Validate(config, facts);
        issues = ConfigEditorIssueAdapter.ToConfigEditorIssues(report, domain);
        return !report.HasBlocking;
    }

    /// <summary>
    /// Unlike TryValidateConfiguration, this reuses the session's stored report and does not
    /// validate again.
    /// </summary>
    private bool TryGetCurrentDraftIssues(out IReadOnlyList<ConfigEditorIssue> issues)
    {
        if (_draftSession == null)
        {
            issues = new[]
            {
                new ConfigEditorIssue(
                    "Draft config missing",
                    "No editable tag mapping configuration is loaded.",
                    "Presets")
            };
            return false;
        }

        issues = ConfigEditorIssueAdapter.ToConfigEditorIssues(
            _draftSession.Report,
            _draftSession.Domain);
        return !_draftSession.Report.HasBlocking;
    }

    /// <summary>
    /// A target the repair step can remove from the draft is handled there. Otherwise the page is
    /// looked up by title and, for Element Setup, the exact element is focused.
    /// </summary>
    private void NavigateToIssueTarget(ConfigEditorIssueTarget target)
    {
        if (TryRepairIssueTarget(target)) return;

        var page = Pages.FirstOrDefault(p => p.Title == target.Page);
        if (page == null)
        {
            StatusText = $"Could not open issue location ({target.Page}).";
            return;
        }

        SelectedPage = page;
        if (target.Page == "Element Setup")
        {
            FocusElementSetupIssueTarget(target);
            return;
        }
        StatusText = $"Fix issue in {target.Page}.";
    }

    private void FocusElementSetupIssueTarget(ConfigEditorIssueTarget target)
    {
        if (!_elementSetupViewModel.SelectIssueTarget(target))
        {
            StatusText = $"Opened Element Setup, but could not find {target.ElementGroup}/{target.InstanceName}.";
            return;
        }

        StatusText = "Fix issue in Element Setup.";
    }

    /// <summary>
    /// RemoveContent returns null when the target is not removable content. Otherwise the repaired
    /// draft goes through ReplaceDraft, which recomputes dirty state against disk and revalidates
    /// it, and Element Setup focuses the target.
    /// </summary>
    private bool TryRepairIssueTarget(ConfigEditorIssueTarget target)
    {
        if (DraftTagMapping == null) return false;

        var repaired = ConfigEditorContentRepair.RemoveContent(DraftTagMapping, target);
        if (repaired == null) return false;

        ReplaceDraft(repaired, validateDraft: true);
        NavigateToElementSetupTarget(target);
        return true;
    }

    /// <summary>
    /// With no session it publishes a single "Draft config missing" issue; otherwise it adapts the
    /// session's stored report to editor issues.
    /// </summary>
    private void PublishDraftReport(
        string? noIssueMessage = null,
        bool navigateToIssues = false)
    {
        if (_draftSession == null)
        {
            ApplyValidationIssues(new[]
            {
                new ConfigEditorIssue(
                    "Draft config missing",
                    "No editable tag mapping configuration is loaded. Use a preset before editing Element Setup.",
                    "Presets")
            }, navigateToIssues);
            return;
        }

        ApplyValidationIssues(
            ConfigEditorIssueAdapter.ToConfigEditorIssues(
                _draftSession.Report,
                _draftSession.Domain),
            navigateToIssues,
            noIssueMessage);
    }

    /// <summary>
    /// Blocking issues win over warnings, warnings win over the no-issue message, and only a clean
    /// draft with no message shows Ready or Unsaved changes. For example, 2 blocking issues and 1
    /// warning produce "2 blocking issues" with Issue status.
    /// </summary>
    private void ApplyValidationIssues(
        IReadOnlyList<ConfigEditorIssue> issues,
        bool navigateToIssues = false,
        string? noIssueMessage = null)
    {
        ReplaceEditorIssues(issues);

        var blockingCount = issues.Count(i => i.Severity == ConfigIssueSeverity.Blocking);
        if (blockingCount > 0)
        {
            StatusText = $"{blockingCount} blocking issues";
            Status = PresetApplyStatus.Issue;
            if (navigateToIssues)
            {
                NavigateToIssuesPage();
            }
            return;
        }

        if (issues.Count > 0)
        {
            SetWarningDraftStatus(issues.Count);
            return;
        }

        if (!string.IsNullOrWhiteSpace(noIssueMessage))
        {
            StatusText = noIssueMessage;
            Status = PresetApplyStatus.Success;
            return;
        }

        SetValidDraftStatus();
    }

    /// <summary>
    /// The snapshot is applied before the preset list refreshes, so the list reflects the updated
    /// draft.
    /// </summary>
    private async Task RefreshProjectDataAsync()
    {
        var snapshot = await _project.ReadSnapshotAsync(_lifetime.Token);
        if (_isDisposed) return;
        ApplyProjectSnapshot(snapshot);
        _presetsViewModel?.RefreshPresets();
    }

    /// <summary>
    /// The busy flag is set before the work starts and cleared in the finally block, so the refresh
    /// button always comes back.
    /// </summary>
    private void BeginRefreshProjectData()
    {
        if (IsFooterBusy) return;
        IsRefreshingProjectData = true;
        FireDeferred("RefreshProjectData", async () =>
        {
            try
            {
                await RefreshProjectDataAsync();
            }
            finally
            {
                IsRefreshingProjectData = false;
            }
        });
    }

    /// <summary>
    /// Cleanup runs in the finally block, and the summary dialog only after it, so the progress
    /// window is closed before the dialog opens. When Dispose has already ended the run,
    /// EndStartupBoosterRun returns false here and the source is not disposed twice.
    /// </summary>
    private async Task GenerateStartupBoosterAsync(CancellationTokenSource operation)
    {
        StartupBoosterGenerationOutcome? generationOutcome = null;
        try
        {
            generationOutcome = await GenerateStartupBoosterCoreAsync(operation);
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            StatusText = "Config generation cancelled. The current draft was not changed.";
            Status = PresetApplyStatus.Info;
        }
        finally
        {
            if (EndStartupBoosterRun(operation))
            {
                operation.Dispose();
            }
        }

        if (generationOutcome is { } outcome && !_isDisposed)
        {
            ShowGenerationCompletedDialog(outcome);
        }
    }

    // A throw out of this method leaves IsGeneratingStartupBooster set and the
    // generate button disabled for the rest of the session, so everything that
    // touches services the editor does not own sits inside the core's try.
    private bool EndStartupBoosterRun(CancellationTokenSource operation)
    {
        // A run whose source is no longer current has already been ended, by Dispose or otherwise,
        // and must not tear down another run's state.
        if (!ReferenceEquals(_startupBoosterCancellation, operation)) return false;

        var progressWindow = _startupBoosterProgressWindow;
        _startupBoosterCancellation = null;
        _startupBoosterProgressWindow = null;
        StartupBoosterLiveProgress.MarkRunEnded();
        progressWindow?.Dispose();
        StartupBoosterLiveProgress.Reset(enabled: false);
        // Dispose ends the run too; a disposed editor keeps its state.
        if (!_isDisposed)
        {
            IsGeneratingStartupBooster = false;
        }
        return true;
    }

    /// <summary>
    /// Steps in order: yield, probe the active view, the two confirmations, capture the editor
    /// state, sign-in, open progress, generate, check staleness, then either the nothing-mapped
    /// branch or validate, replace, save, rename and apply. Returns null when nothing should
    /// produce a summary dialog.
    /// </summary>
    private async Task<StartupBoosterGenerationOutcome?> GenerateStartupBoosterCoreAsync(
        CancellationTokenSource operation)
    {
        try
        {
            // Yielding lets the new status text and disabled button render before the project
            // probe starts.
            await Dispatcher.Yield(DispatcherPriority.Background);
            operation.Token.ThrowIfCancellationRequested();

            try
            {
                var probeGroups = TargetGroupsForEditingPreset();
                var hasMappableElements = await _project.HasMappableElementsInActiveViewAsync(probeGroups, operation.Token);
                operation.Token.ThrowIfCancellationRequested();
                if (!hasMappableElements)
                {
                    ShowNoMappableElementsInViewBanner();
                    return null;
                }
            }
            catch (InvalidOperationException exception)
            {
                HandlePresetApplyResult(
                    PresetApplyResult.Issue(exception.Message) with { NavigateToIssues = false });
                return null;
            }

            // A generate replaces the whole draft, so a dirty setup is handled
            // with one confirmation here rather than silently overwritten.
            if (IsDirty && !ConfirmDiscardChanges(
                    "Replace the current setup draft with a generated config draft?"))
            {
                HandlePresetApplyResult(PresetApplyResult.Info("Config generation cancelled."));
                return null;
            }

            // The second confirmation guards the expensive case separately: the
            // setup is edited and the bindings are intact, but regenerating
            // still rebuilds the config from zero.
            if (!ConfirmStartupBoosterOverwrite()) return null;
            // Captured before the generation await. Any later draft replacement or preset switch
            // moves the version and makes the result stale.
            var editorSnapshot = new StartupBoosterGenerationSnapshot(
                _editorStateVersion, _editingPresetId);

            if (!_authenticationGate.EnsureAuthenticated(null))
            {
                RibbonAccountButtonState.Refresh(_sessionManager);
                StatusText = "Config generation cancelled. Sign in is required.";
                Status = PresetApplyStatus.Warning;
                return null;
            }
            // The ribbon account state is refreshed on both branches, since the gate may have
            // changed the session.
            RibbonAccountButtonState.Refresh(_sessionManager);
            // Progress is reset and enabled before the progress window opens, and the run
            // is marked started only once the window exists. EndStartupBoosterRun undoes these
            // steps in reverse order.
            StartupBoosterLiveProgress.Reset(enabled: true);
            _startupBoosterProgressWindow = StartupBoosterProgressWindowSession.TryOpen(operation);
            StartupBoosterLiveProgress.MarkRunStarted();

            StartupBoosterGenerationResult result;
            try
            {
                result = await _project.GenerateStartupBoosterAsync(TargetGroupsForEditingPreset(), operation.Token);
                operation.Token.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException) when (operation.IsCancellationRequested)
            {
                StatusText = "Config generation cancelled. The current draft was not changed.";
                Status = PresetApplyStatus.Info;
                return null;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException
                    or System.IO.IOException
                    or UnauthorizedAccessException
                    or GalvotoApiException
                    or CascadeAnswerProtocolException)
            {
                // The same notice the banner and the dialog use, so the owner
                // recognises one message instead of two for one failure.
                var message = GenerationErrorMessage.FromException(exception);
                HandlePresetApplyResult(
                    PresetApplyResult.Issue(message) with { NavigateToIssues = false });
                return new StartupBoosterGenerationOutcome(
                    StartupBoosterGenerationOutcomeKind.Failed,
                    MappedCount: 0,
                    TotalCount: 0,
                    UnclassifiedCount: 0,
                    TagBindingCount: 0,
                    Message: message);
            }

            // The check fails if the run was replaced, the draft changed, or the editing preset
            // changed; in every case the current draft is left alone.
            if (!IsCurrentStartupBoosterGeneration(operation, editorSnapshot))
            {
                StatusText = "Config generation result discarded because the editor changed while generation was running. The current draft was kept.";
                Status = PresetApplyStatus.Info;
                return null;
            }

            // Nothing mapped: the draft stays as it is, and only the unclassified list is written
            // to the preset. The success status is set only when that write worked; otherwise the
            // write's own failure banner stays.
            if (result.GeneratedConfig == null)
            {
                StartupBoosterLiveProgress.BeginPhaseStep(4, 1, "Preparing generation results");
                var unclassifiedResult = CollectUnclassifiedSeeds(result.Resolution);
                var nothingMappedOutcome = ShowNothingMappedSummary(unclassifiedResult);
                var nothingMappedResidualSaved = TryPersistUnclassifiedResidual(unclassifiedResult.Seeds);
                RefreshDirtyState();
                StartupBoosterLiveProgress.ReportUnitDone();
                if (nothingMappedResidualSaved)
                {
                    StatusText = "Config generation finished without mappings. The current draft was not changed.";
                    Status = PresetApplyStatus.Warning;
                }
                NavigateToElementSetupPage();
                return nothingMappedOutcome;
            }

            // The with-expression makes a shallow copy, so setting PlacementStyle does not change
            // the result's own config. The current draft's placement style is carried over because
            // generation does not choose one.
            var generatedConfig = result.GeneratedConfig with { };
            generatedConfig.PlacementStyle = DraftTagMapping?.PlacementStyle;
            var unclassifiedGeneration = CollectUnclassifiedSeeds(result.Resolution);
            string? presetSaveFailure = null;
            string? saveFailure = null;
            bool draftSaved = false;

            // Four progress phases of one unit each: validate, update the draft, save, prepare the
            // results.
            StartupBoosterLiveProgress.BeginPhaseStep(
                1,
                1,
                "Validating generated config");
            if (!TryValidateConfiguration(
                    generatedConfig,
                    CurrentProjectFacts,
                    _editingPresetDomain,
                    out var issues))
            {
                ApplyValidationIssues(issues, navigateToIssues: true);
                return new StartupBoosterGenerationOutcome(
                    StartupBoosterGenerationOutcomeKind.Failed,
                    MappedCount: 0,
                    TotalCount: 0,
                    UnclassifiedCount: 0,
                    TagBindingCount: 0,
                    Message: "The generated config failed validation. See the Issues page for details.");
            }

            StartupBoosterLiveProgress.ReportUnitDone();

            var presetName = EditingPresetName;
            StartupBoosterLiveProgress.BeginPhaseStep(
                2,
                1,
                "Updating the editor draft");
            // ReplaceSetup bumps the state version, which is fine because the staleness check has
            // already passed.
            ReplaceSetup(new TagMappingPresetSetup(
                generatedConfig,
                unclassifiedGeneration.Seeds.Select(ToPresetUnclassifiedElement).ToArray()), validateDraft: false);
            StartupBoosterLiveProgress.ReportUnitDone();
            if (string.IsNullOrWhiteSpace(_editingPresetId) || DraftTagMapping == null)
            {
                const string noPresetMessage = "Config generated, but no config is open to save it into. Create a new config and generate into it.";
                HandlePresetApplyResult(PresetApplyResult.Issue(noPresetMessage) with { NavigateToIssues = false });
                return new StartupBoosterGenerationOutcome(
                    StartupBoosterGenerationOutcomeKind.Failed,
                    MappedCount: 0,
                    TotalCount: 0,
                    UnclassifiedCount: 0,
                    TagBindingCount: 0,
                    Message: noPresetMessage);
            }

            StartupBoosterLiveProgress.BeginPhaseStep(
                3,
                1,
                "Saving generated config");
            // The setup is saved before the rename and the activation. A failed rename keeps the
            // current name and adds its notice to the success message; a failed save or activation
            // leaves draftSaved false.
            try
            {
                var setup = CurrentPresetSetup(DraftTagMapping);
                var saved = _presetRepository.SavePresetSetup(_editingPresetId, setup);

                try
                {
                    var presetContext = await _project.ReadAssignmentContextAsync(_lifetime.Token);
                    var renamed = ConfigEditorViewModelRules.ResolveGeneratedPresetName(
                        presetContext?.ProjectName,
                        result.PresetName);
                    presetName = ApplyGeneratedPresetName(renamed);
                }
                catch (Exception exception) when (
                    exception is InvalidOperationException
                        or System.IO.IOException
                        or UnauthorizedAccessException)
                {
                    presetName = EditingPresetName;
                    presetSaveFailure = GenerationErrorMessage.FromRenameFailure(exception);
                }

                var applyResultMessage = string.IsNullOrWhiteSpace(presetSaveFailure)
                    ? $"Generated, saved, and in use: {presetName}."
                    : $"Generated, saved, and in use: {presetName}. {presetSaveFailure}";
                await ApplySavedPresetAfterSaveAsync(saved.Id, presetName, applyResultMessage);
                draftSaved = true;
            }
            catch (Exception exception) when (
                exception is InvalidOperationException
                    or System.IO.IOException
                    or UnauthorizedAccessException)
            {
                saveFailure = GenerationErrorMessage.FromSaveFailure(exception);
                HandlePresetApplyResult(PresetApplyResult.Issue(saveFailure) with { NavigateToIssues = false });
            }

            StartupBoosterLiveProgress.ReportUnitDone();

            StartupBoosterLiveProgress.BeginPhaseStep(4, 1, "Preparing generation results");
            var tagBindingCount = TagMappingPresetRepository.CountTagBindings(generatedConfig);
            var generationOutcome = ShowGenerationSummary(unclassifiedGeneration, tagBindingCount, draftSaved);
            RefreshDirtyState();
            NavigateToElementSetupPage();
            StartupBoosterLiveProgress.ReportUnitDone();
            // When the save did not complete, the outcome becomes GeneratedNotSaved and carries
            // the save error as its message.
            return draftSaved
                ? generationOutcome
                : generationOutcome with
                {
                    Kind = StartupBoosterGenerationOutcomeKind.GeneratedNotSaved,
                    Message = saveFailure
                };
        }
        // A cancellation raised by any step lands here as "cancelled"
        // rather than as a failure banner.
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            StatusText = "Config generation cancelled. The current draft was not changed.";
            Status = PresetApplyStatus.Info;
            return null;
        }
    }

    private void ShowGenerationCompletedDialog(StartupBoosterGenerationOutcome outcome)
    {
        try
        {
            // Generated has no case of its own and maps to Completed through the default arm.
            var kind = outcome.Kind switch
            {
                StartupBoosterGenerationOutcomeKind.NothingMapped => StartupBoosterSummaryKind.NothingMapped,
                StartupBoosterGenerationOutcomeKind.GeneratedNotSaved => StartupBoosterSummaryKind.GeneratedNotSaved,
                StartupBoosterGenerationOutcomeKind.Failed => StartupBoosterSummaryKind.Failed,
                _ => StartupBoosterSummaryKind.Completed
            };
            var window = new StartupBoosterGenerationSummaryWindow(
                kind,
                outcome.MappedCount,
                outcome.TotalCount,
                outcome.UnclassifiedCount,
                outcome.TagBindingCount,
                message: outcome.Message);
            var result = RevitDialogHelper.ShowDialogWithOwner(window, DialogOwner.Current, RevitWindowChrome.BlockingDialog);
            // A true result means the owner asked to review the unclassified elements.
            if (result == true && !_isDisposed)
            {
                NavigateToElementSetupPage();
                _elementSetupViewModel.ShowUnclassifiedCommand.Execute(null);
            }
        }
        catch (Exception)
        {
            // The banner already says what happened; a dialog that cannot be
            // owned must not turn a finished run into a failed one.
        }
    }

    /// <summary>
    /// The mapped count is the total minus the unclassified count. For example, 12 visible
    /// decisions with 3 seeds report 9 mapped out of 12.
    /// </summary>
    private StartupBoosterGenerationOutcome ShowGenerationSummary(
        UnclassifiedGenerationState unclassified,
        int tagBindingCount,
        bool draftSaved)
    {
        var mappedCount = unclassified.TotalCount - unclassified.UnclassifiedCount;
        _elementSetupViewModel.ReplaceUnclassifiedResidual(unclassified.Seeds);
        _elementSetupViewModel.ShowGenerationSummaryBanner(
            mappedCount,
            unclassified.TotalCount,
            draftUnsaved: !draftSaved);
        return new StartupBoosterGenerationOutcome(
            StartupBoosterGenerationOutcomeKind.Generated,
            mappedCount,
            unclassified.TotalCount,
            unclassified.UnclassifiedCount,
            tagBindingCount,
            Message: null);
    }

    /// <summary>
    /// An empty view, with a total of zero, gets the domain's empty-view copy; otherwise the
    /// message names how many types could not be mapped.
    /// </summary>
    private StartupBoosterGenerationOutcome ShowNothingMappedSummary(UnclassifiedGenerationState unclassified)
    {
        _elementSetupViewModel.ReplaceUnclassifiedResidual(unclassified.Seeds);
        var message = unclassified.TotalCount == 0
            ? StartupBoosterViewCopy.EmptyViewBanner(_editingPresetDomain)
            : $"None of the {unclassified.TotalCount} element types in this view could be mapped to a loaded tag. "
              + "Check that tag families are loaded, then refresh and try again.";
        _elementSetupViewModel.ShowGenerationBanner(
            message,
            hasUnclassified: unclassified.UnclassifiedCount > 0);
        return new StartupBoosterGenerationOutcome(
            StartupBoosterGenerationOutcomeKind.NothingMapped,
            MappedCount: 0,
            unclassified.TotalCount,
            unclassified.UnclassifiedCount,
            TagBindingCount: 0,
            Message: null);
    }

    private IReadOnlyList<ElementGroup> TargetGroupsForEditingPreset() =>
        ConfigEditorMappingScope.GenerateGroupsFor(_editingPresetDomain);

    private void ShowNoMappableElementsInViewBanner()
    {
        _elementSetupViewModel.ShowGenerationBanner(
            StartupBoosterViewCopy.EmptyViewBanner(_editingPresetDomain),
            hasUnclassified: _elementSetupViewModel.UnclassifiedRemainingCount > 0);
        StatusText = StartupBoosterViewCopy.EmptyViewStatus(_editingPresetDomain);
        Status = PresetApplyStatus.Warning;
        // If the owner is on Presets or Issues (for example after clicking Regenerate with no
        // drawings view active), bring them to Element Setup so the per-type tree is visible.
        // Otherwise the empty-view banner lands on a page they never see and the click looks ignored.
        NavigateToElementSetupPage();
    }

    /// <summary>
    /// Only decisions in groups visible for the editing domain are counted. Of those, the ones with
    /// no InstanceName, or resolved without any tag binding, become seeds, and the second kind gets
    /// its own rationale. TotalCount counts every visible decision.
    /// </summary>
    private UnclassifiedGenerationState CollectUnclassifiedSeeds(CascadeResolution resolution)
    {
        var visibleDecisions = resolution.ElementDecisions
            .Where(decision => ConfigEditorMappingScope.IsVisibleElementGroup(
                _editingPresetDomain, decision.Identity.Group))
            .ToList();
        // A match that set an InstanceName but left Tags empty could name a
        // subgroup the tag-entry pass then removes. Its banner count would be
        // one the Element Setup tree never displays, so such a decision stays
        // on the matched path but is listed with the unclassified residual.
        var unbound = CascadeConfigurationBuilder.ResolvedWithoutTagBindings(resolution)
            .Select(decision => decision.Identity)
            .ToHashSet();
        var seeds = visibleDecisions
            .Where(decision => decision.InstanceName == null || unbound.Contains(decision.Identity))
            .Select(decision => new UnclassifiedElementSeed(
                decision.Identity.Group.ToString(),
                decision.Identity.FamilyName,
                decision.Identity.TypeName,
                decision.Identity.UsageCount,
                decision.InstanceName == null
                    ? decision.Rationale
                    : $"Classifies as {decision.InstanceName}, but no loaded tag was bound to it, "
                      + "so it cannot be mapped yet. Load a tag that displays this element's content "
                      + "and regenerate, or place it into a subgroup and bind a tag by hand."))
            .ToList();

        return new UnclassifiedGenerationState(visibleDecisions.Count, seeds);
    }

    /// <summary>
    /// All three checks must hold: the same run, an unchanged state version, and the same editing
    /// preset ignoring case.
    /// </summary>
    private bool IsCurrentStartupBoosterGeneration(
        CancellationTokenSource operation,
        StartupBoosterGenerationSnapshot snapshot)
    {
        return ReferenceEquals(_startupBoosterCancellation, operation)
               && _editorStateVersion == snapshot.EditorStateVersion
               && string.Equals(_editingPresetId, snapshot.EditingPresetId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only a running generation is checked here; the command's CanExecute covers the other busy
    /// states. The source is stored before the flag is set so that EndStartupBoosterRun can
    /// recognise this run.
    /// </summary>
    private void BeginGenerateStartupBooster()
    {
        if (IsGeneratingStartupBooster) return;

        var operation = new CancellationTokenSource();
        _startupBoosterCancellation = operation;
        IsGeneratingStartupBooster = true;
        // One line, not the usual two-line "checking/building the config":
        // that shape sometimes wraps onto three lines and shoves this page's
        // whole header down.
        StatusText = "Reading this view, then asking Galvoto about unresolved mappings…";
        Status = PresetApplyStatus.Info;
        SafeCallback.FireAndForget(
            "ConfigEditor.StartupBooster",
            () => GenerateStartupBoosterAsync(operation),
            message =>
            {
                // Unexpected failures go to the banner unless the editor has been disposed.
                if (!_isDisposed) HandlePresetApplyResult(
                    PresetApplyResult.Issue(message) with { NavigateToIssues = false });
            });
    }

    /// <summary>
    /// With an editing preset, the draft and the Element Setup residual are compared with the
    /// preset on disk, and a load failure counts as dirty. Without one, the draft is compared with
    /// the runtime's mapping: both null is clean, and exactly one null is dirty.
    /// </summary>
    private void RefreshDirtyState()
    {
        if (!string.IsNullOrWhiteSpace(_editingPresetId))
        {
            try
            {
                var setup = _presetRepository.LoadPresetSetup(_editingPresetId);
                var saved = NormalizeEditableConfig(setup.Config);
                SetDirtyState(DraftTagMapping == null
                    || saved == null
                    || !_configFileStore.AreEquivalent(DraftTagMapping, saved)
                    || (_elementSetupViewModel != null
                        && !CurrentPresetSetup(DraftTagMapping).UnclassifiedElements.SequenceEqual(setup.UnclassifiedElements)));
            }
            catch (InvalidOperationException)
            {
                SetDirtyState(true);
            }

            return;
        }

        TagMappingConfiguration? savedMappings;
        try
        {
            savedMappings = NormalizeEditableConfig(_configService.Current.SavedTagMapping);
        }
        catch (InvalidOperationException)
        {
            savedMappings = null;
        }

        if (DraftTagMapping == null || savedMappings == null)
        {
            SetDirtyState(DraftTagMapping != null || savedMappings != null);
            return;
        }

        SetDirtyState(!_configFileStore.AreEquivalent(DraftTagMapping, savedMappings));
    }

    /// <summary>
    /// Commands are raised only on a real change of dirty state.
    /// </summary>
    private void SetDirtyState(bool isDirty)
    {
        if (IsDirty == isDirty) return;

        IsDirty = isDirty;
        RaiseCommandStates();
    }

    /// <summary>
    /// IsPageLocked is raised here too, because every caller changes one of its inputs.
    /// </summary>
    private void RaiseCommandStates()
    {
        OnPropertyChanged(nameof(IsPageLocked));
        ((DelegateCommand)SaveOnlyCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)SaveAndApplyCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)CancelCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)RefreshProjectDataCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)StartupBoosterCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)BackCommand).RaiseCanExecuteChanged();
        ((DelegateCommand)GoToIssuesCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A clean draft reads "Ready" with Success; a dirty one reads "Unsaved changes" with Warning.
    /// SetWarningDraftStatus prefixes its count the same way.
    /// </summary>
    private void SetValidDraftStatus()
    {
        StatusText = IsDirty ? "Unsaved changes" : "Ready";
        Status = IsDirty ? PresetApplyStatus.Warning : PresetApplyStatus.Success;
    }

    private void SetWarningDraftStatus(int warningCount)
    {
        StatusText = IsDirty
            ? $"Unsaved changes, {warningCount} warnings"
            : $"{warningCount} warnings";
        Status = PresetApplyStatus.Warning;
    }

    /// <summary>
    /// Keeps the blocking flag, the Issues page, the Element Setup validation surfaces and the
    /// badge visibility in step for each new issue list.
    /// </summary>
    private void ReplaceEditorIssues(IReadOnlyList<ConfigEditorIssue> issues)
    {
        // Route for the inspector: the Issues page publishes the full chain
        // to it, and ElementSetupViewModel must not grow a constructor
        // dependency on IssuesViewModel just for this notification.
        HasBlockingIssues = issues.Any(issue => issue.Severity == ConfigIssueSeverity.Blocking);
        _issuesViewModel.ReplaceIssues(issues);
        _elementSetupViewModel.RefreshValidationSurfaces();
        OnPropertyChanged(nameof(ShowIssueCount));
    }

    /// <summary>
    /// With no bindings in the draft there is nothing to lose, so no prompt is shown. A declined
    /// prompt leaves the draft untouched and says so.
    /// </summary>
    private bool ConfirmStartupBoosterOverwrite()
    {
        // No preset open means Save and Apply has no target — fail fast
        // with a clear message rather than generating into nothing.
        if (string.IsNullOrWhiteSpace(_editingPresetId))
        {
            StatusText = "No config is open. Create a new config and generate into it.";
            Status = PresetApplyStatus.Info;
            return false;
        }

        var bindingCount = CountDraftActiveBindings();
        if (bindingCount == 0) return true;

        var override_ = new StartupBoosterOverwritePromptWindow(
            $"Generating wipes the current config, including its {bindingCount} tag binding(s), "
            + "and replaces it with a fresh one built from this view. Continue?");
        if (RevitDialogHelper.ShowDialogWithOwner(override_, DialogOwner.Current, RevitWindowChrome.BlockingDialog) == true)
        {
            return true;
        }

        HandlePresetApplyResult(PresetApplyResult.Info("Config generation cancelled. The current draft was not changed."));
        return false;
    }

    // TagMappingConfiguration.Tags is each instance group's active
    // bindings — the tag entries plus any active display-subgroup
    // overrides; Context, hide children and length count are not
    // tag bindings.
    private int CountDraftActiveBindings()
    {
        if (DraftTagMapping == null) return 0;

        return TagMappingPresetRepository.CountTagBindings(DraftTagMapping);
    }

    /// <summary>
    /// Returns the name to use from now on. A blank suggestion, no editing preset, or a preset
    /// missing from the list keeps the current name. A match ignoring case keeps the stored casing
    /// without renaming; anything else is made unique and renamed.
    /// </summary>
    private string ApplyGeneratedPresetName(string? suggestedName)
    {
        if (string.IsNullOrWhiteSpace(_editingPresetId))
        {
            return EditingPresetName;
        }

        var normalizedName = NormalizeGeneratedPresetName(suggestedName);
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return EditingPresetName;
        }

        var existingPresets = _presetRepository.ListPresets();
        var currentPreset = existingPresets.FirstOrDefault(
            preset => string.Equals(preset.Id, _editingPresetId, StringComparison.OrdinalIgnoreCase));
        if (currentPreset == null)
        {
            return EditingPresetName;
        }

        if (string.Equals(currentPreset.Name, normalizedName, StringComparison.OrdinalIgnoreCase))
        {
            return currentPreset.Name;
        }

        var renamedName = GetUniquePresetName(normalizedName, currentPreset.Id, existingPresets);
        var renamed = _presetRepository.RenamePreset(currentPreset.Id, renamedName);
        HandlePresetRenamed(renamed.Id, renamed.Name);
        _presetsViewModel?.RefreshPresets();
        return renamed.Name;
    }

    /// <summary>
    /// For example, "Level 1\nDucts\t" splits into "Level 1" and "Ducts" and becomes "Level 1
    /// Ducts". Ordinary spaces are not split on, so runs of spaces inside a piece stay.
    /// </summary>
    private static string NormalizeGeneratedPresetName(string? suggestedName)
    {
        if (string.IsNullOrWhiteSpace(suggestedName)) return string.Empty;

        // Revit family/type names come straight from the project and can carry stray
        // newlines or other control chars (e.g. a trailing "\n" baked into a family name).
        // Whitespace-split and rejoin so those characters become single spaces; otherwise
        // the rename throws "Preset name must be a single line." and the just-generated
        // config stays marked dirty with an error in the banner.
        return string.Join(" ", suggestedName.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())).Trim();
    }

    /// <summary>
    /// The preset being renamed is excluded, so it never clashes with its own name. Suffixes run
    /// from 2 to 999: "Plant" taken by another preset gives "Plant 2", and "Plant 3" if that is
    /// taken too.
    /// </summary>
    private static string GetUniquePresetName(
        string basePresetName,
        string currentPresetId,
        IReadOnlyList<TagMappingPresetSummary> existingPresets)
    {
        var nameExists = existingPresets.Any(
            preset => !string.Equals(preset.Id, currentPresetId, StringComparison.OrdinalIgnoreCase)
                      && string.Equals(preset.Name, basePresetName, StringComparison.OrdinalIgnoreCase));
        if (!nameExists) return basePresetName;

        const int maxSuffix = 1000;
        for (var suffix = 2; suffix < maxSuffix; suffix++)
        {
            var candidateName = $"{basePresetName} {suffix}";
            var candidateExists = existingPresets.Any(
                preset => !string.Equals(preset.Id, currentPresetId, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(preset.Name, candidateName, StringComparison.OrdinalIgnoreCase));
            if (!candidateExists) return candidateName;
        }

        throw new InvalidOperationException(
            $"GenerateStartupBoosterPresetName: no unique preset name is available for '{basePresetName}'. Rename or delete existing presets and try again.");
    }

    /// <summary>
    /// Without blocking issues the owner stays where they are, even when warnings exist.
    /// </summary>
    private void NavigateToIssuesPage()
    {
        if (!HasBlockingIssues)
        {
            return;
        }

        NavigateToIssuesPageUnconditionally();
    }

    /// <summary>
    /// Without an explicit destination, Back returns to Presets when arriving from Presets and to
    /// Element Setup otherwise.
    /// </summary>
    private void NavigateToIssuesPageUnconditionally(ConfigEditorBackDestination? returnDestination = null)
    {
        if (IsIssuesPage)
        {
            return;
        }

        var issuesPage = Pages.FirstOrDefault(page => page.Title == "Issues");
        if (issuesPage == null)
        {
            return;
        }

        _issuesReturnDestination = returnDestination
                                   ?? (IsPresetsPage
                                       ? ConfigEditorBackDestination.Presets
                                       : ConfigEditorBackDestination.ElementSetup);
        SelectedPage = issuesPage;
    }

    /// <summary>
    /// Global Settings goes through its discard confirmation. Issues may go back to Element Setup;
    /// every other case leaves the preset.
    /// </summary>
    private void GoBack()
    {
        if (IsGlobalSettingsPage)
        {
            CancelGlobalSettings();
            return;
        }

        if (ConfigEditorViewModelRules.ResolveBackDestination(
                IsIssuesPage,
                _issuesReturnDestination) == ConfigEditorBackDestination.ElementSetup)
        {
            NavigateToElementSetupPage();
            return;
        }

        LeavePreset();
    }

    /// <summary>
    /// A dirty draft is reloaded from disk, so the next visit starts from the saved setup. A failed
    /// reload is reported, but the editor still returns to Presets.
    /// </summary>
    private void LeavePreset()
    {
        // Back abandons the in-memory draft; the preset on disk stays as it
        // was until Save or Save and Use.
        if (IsDirty && !ConfirmDiscardChanges("Discard unsaved changes to this preset?"))
        {
            return;
        }

        if (IsDirty && !string.IsNullOrWhiteSpace(_editingPresetId))
        {
            try
            {
                var setup = _presetRepository.LoadPresetSetup(_editingPresetId);
                ReplaceSetup(setup, validateDraft: true);
            }
            catch (InvalidOperationException exception)
            {
                HandlePresetApplyResult(PresetApplyResult.Issue(exception.Message) with { NavigateToIssues = false });
            }
        }

        _elementSetupViewModel.ResetTreePosition();
        NavigateToPresetsPage();
    }

    private void GoToIssues()
    {
        NavigateToIssuesPageUnconditionally();
    }

    /// <summary>
    /// Loaded before the page is shown, so it opens with the stored values.
    /// </summary>
    private void NavigateToGlobalSettingsPage()
    {
        _globalSettingsViewModel.Load();
        var globalSettingsPage = Pages.FirstOrDefault(page => page.Title == "Global Settings");
        if (globalSettingsPage != null)
        {
            SelectedPage = globalSettingsPage;
        }
    }

    /// <summary>
    /// A declined prompt stays on Global Settings with the edits intact.
    /// </summary>
    private void CancelGlobalSettings()
    {
        if (_globalSettingsViewModel.IsDirty
            && !ConfirmDiscardChanges("Discard unsaved global settings?"))
        {
            return;
        }

        _globalSettingsViewModel.DiscardChanges();
        NavigateToPresetsPage();
    }

    private void NavigateToPresetsPage()
    {
        var presetsPage = Pages.FirstOrDefault(page => page.Title == "Presets");
        if (presetsPage != null)
        {
            SelectedPage = presetsPage;
        }
    }

    private void NavigateToElementSetupPage()
    {
        var elementSetupPage = Pages.FirstOrDefault(page => page.Title == "Element Setup");
        if (elementSetupPage != null)
        {
            SelectedPage = elementSetupPage;
        }
    }

    private void NavigateToElementSetupTarget(ConfigEditorIssueTarget target)
    {
        var elementSetupPage = Pages.FirstOrDefault(page => page.Title == "Element Setup");
        if (elementSetupPage == null)
        {
            StatusText = "Could not open Element Setup.";
            return;
        }

        SelectedPage = elementSetupPage;
        FocusElementSetupIssueTarget(target);
    }

    private string? GetActivePresetIdSafely()
    {
        try
        {
            return _presetRepository.GetActivePresetId();
        }
        catch (InvalidOperationException)
        {
            // The active home selector itself is damaged — there is no
            // active preset id to report.
            return null;
        }
    }

    /// <summary>
    /// The flag is set first, so continuations that resume afterwards leave straight away. Then the
    /// lifetime token and any run are cancelled, the run is ended, the handler is unsubscribed and
    /// the children are disposed; a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;

        _isDisposed = true;
        _lifetime.Cancel();
        var operation = _startupBoosterCancellation;
        if (operation != null)
        {
            operation.Cancel();
            EndStartupBoosterRun(operation);
        }

        if (_presetsViewModel != null)
        {
            _presetsViewModel.PropertyChanged -= OnPresetsPropertyChanged;
        }

        _elementSetupViewModel.Dispose();
        _elementSetupPreviews?.Dispose();
    }

    /// <summary>
    /// The state a generation run captures before its long await, compared again once the result
    /// arrives.
    /// </summary>
    private readonly record struct StartupBoosterGenerationSnapshot(long EditorStateVersion, string? EditingPresetId);

    private enum StartupBoosterGenerationOutcomeKind
    {
        Generated,
        NothingMapped,
        GeneratedNotSaved,
        Failed
    }

    // Presentation fields on the outcome: only the dialog reads them,
    // and the failure path supplies the error text it already has.
    private readonly record struct StartupBoosterGenerationOutcome(
        StartupBoosterGenerationOutcomeKind Kind,
        int MappedCount,
        int TotalCount,
        int UnclassifiedCount,
        int TagBindingCount,
        string? Message);

    /// <summary>
    /// The unclassified count is always the seed count. It is kept apart from TotalCount, which
    /// counts every visible decision.
    /// </summary>
    private readonly record struct UnclassifiedGenerationState(int TotalCount, IReadOnlyList<UnclassifiedElementSeed> Seeds)
    {
        public int UnclassifiedCount => Seeds.Count;
    }
}
