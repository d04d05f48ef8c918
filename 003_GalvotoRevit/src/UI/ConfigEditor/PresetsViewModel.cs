/*
 * Drives a WPF page that lists tag-mapping presets and routes each row action to the preset
 * repository, the configuration file store or a callback injected by the host. LoadPresets is the
 * central rebuild. It reads the library, or uses the one passed at construction, splits readable
 * presets into rows and unreadable files into a separate list with its own cursor, puts the active
 * preset first, restores the selection and recomputes delete eligibility. Create, duplicate,
 * import, rename and delete of unreadable files end in that rebuild. Apply and delete of readable
 * rows update the rows in place. Repository failures surface as InvalidOperationException, are
 * caught per action and reported through the apply-result callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Infrastructure;
using WpfCommand = System.Windows.Input.ICommand;

namespace Galvoto.Revit.UI.ConfigEditor
{
    public sealed class PresetsViewModel : ObservableObject
    {
        /// <summary>
        /// Each text change restarts the timer, so filtering runs once, 150 ms after the last
        /// keystroke, rather than on every character.
        /// </summary>
        private static readonly TimeSpan SearchDebounceDelay = TimeSpan.FromMilliseconds(150);

        private readonly ITagMappingPresetRepository _presetRepository;
        private readonly ITagMappingConfigurationFileStore _configFileStore;
        /// <summary>
        /// Only ComputeActiveConfigHealth uses this, to count blocking issues when no
        /// caller-supplied or open-editor health is available.
        /// </summary>
        private readonly Func<Compute.Configuration.TagMappingConfiguration, IReadOnlyList<ConfigEditorIssue>> _projectValidator;
        private readonly Func<Compute.Configuration.TagMappingConfiguration> _getActiveConfig;
        /// <summary>
        /// Gives the open editor's view of the active preset's health. LoadPresets uses it when
        /// asked to rely on the open editor state.
        /// </summary>
        private readonly Func<ActiveConfigHealth> _getOpenActiveConfigHealth;
        private readonly Func<bool> _confirmApplyPreset;
        /// <summary>
        /// Always called with ApplyDespiteIssues, so issues come back in an Applied outcome instead
        /// of stopping activation.
        /// </summary>
        private readonly Func<string, PresetProjectIssuePolicy, Task<PresetActivationOutcome>> _activatePreset;
        private readonly Action<PresetApplyResult> _applyResultHandler;
        private readonly Action<string, string, TagMappingPresetSetup?> _activePresetConfigChanged;
        private readonly Action<string, string, bool> _editSetup;
        private readonly Action<string, string> _openIssues;
        private readonly Action<string, string> _presetRenamed;
        private readonly Func<string> _getCurrentUserName;
        /// <summary>
        /// A DispatcherTimer, so its Tick runs on the dispatcher thread and can touch the bound
        /// collections directly.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce;

        /// <summary>
        /// Compared case-insensitively against preset ids everywhere. It is null when the
        /// repository threw InvalidOperationException while reading it.
        /// </summary>
        private string _activePresetId;
        private string _searchText = string.Empty;
        private string _selectedPresetId;
        private bool _isApplyingPreset;
        private bool _isCheckingProject;
        private bool _loadFailed;
        private string _loadFailureMessage = string.Empty;
        /// <summary>
        /// Cursor into UnreadablePresets. LoadPresets keeps it within 0..Count-1 when the list has
        /// items, and at 0 when the list is empty.
        /// </summary>
        private int _unreadablePresetIndex;

        /// <summary>
        /// Wraps a timer callback in SafeCallback.Run under a name prefixed with
        /// "ConfigEditor.Presets.".
        /// </summary>
        private static void RunDeferred(string operation, Action action)
        {
            SafeCallback.Run(
                "ConfigEditor.Presets." + operation,
                action,
                null);
        }

        /// <summary>
        /// True from when we start asking the engine "which presets are OK with
        /// this project" until the answer arrives. Setting it (ie, when the
        /// lookup finishes) tries to scroll the selected row into view — in
        /// case you picked a preset while that lookup was still running.
        /// </summary>
        public bool IsCheckingProject
        {
            get { return _isCheckingProject; }
            set
            {
                // SetProperty returns false when the value is unchanged, so no notifications or
                // scroll requests fire for a repeated set.
                if (!SetProperty(ref _isCheckingProject, value)) return;
                NotifyEmptyStateChanged();
                if (!value && !string.IsNullOrWhiteSpace(_selectedPresetId))
                    RequestScrollIntoView?.Invoke(_selectedPresetId);
            }
        }

        /// <summary>
        /// Every callback is required except initialLibrary. When initialLibrary is null, the first
        /// load reads the repository itself.
        /// </summary>
        public PresetsViewModel(
            ITagMappingPresetRepository presetRepository,
            ITagMappingConfigurationFileStore configFileStore,
            Func<Compute.Configuration.TagMappingConfiguration, IReadOnlyList<ConfigEditorIssue>> projectValidator,
            Func<Compute.Configuration.TagMappingConfiguration> getActiveConfig,
            Func<ActiveConfigHealth> getOpenActiveConfigHealth,
            Func<bool> confirmApplyPreset,
            Func<string, PresetProjectIssuePolicy, Task<PresetActivationOutcome>> activatePreset,
            Action<PresetApplyResult> applyResultHandler,
            Action<string, string, TagMappingPresetSetup?> activePresetConfigChanged,
            Action<string, string, bool> editSetup,
            Action<string, string> openIssues,
            Action<string, string> presetRenamed,
            Func<string> getCurrentUserName,
            Action openGlobalSettings,
            PresetLibraryReadResult initialLibrary = null)
        {
            _presetRepository = presetRepository ?? throw new ArgumentNullException(nameof(presetRepository));
            _configFileStore = configFileStore ?? throw new ArgumentNullException(nameof(configFileStore));
            _projectValidator = projectValidator ?? throw new ArgumentNullException(nameof(projectValidator));
            _getActiveConfig = getActiveConfig ?? throw new ArgumentNullException(nameof(getActiveConfig));
            _getOpenActiveConfigHealth = getOpenActiveConfigHealth ?? throw new ArgumentNullException(nameof(getOpenActiveConfigHealth));
            _confirmApplyPreset = confirmApplyPreset ?? throw new ArgumentNullException(nameof(confirmApplyPreset));
            _activatePreset = activatePreset ?? throw new ArgumentNullException(nameof(activatePreset));
            _applyResultHandler = applyResultHandler ?? throw new ArgumentNullException(nameof(applyResultHandler));
            _activePresetConfigChanged = activePresetConfigChanged ?? throw new ArgumentNullException(nameof(activePresetConfigChanged));
            _editSetup = editSetup ?? throw new ArgumentNullException(nameof(editSetup));
            _openIssues = openIssues ?? throw new ArgumentNullException(nameof(openIssues));
            _presetRenamed = presetRenamed ?? throw new ArgumentNullException(nameof(presetRenamed));
            _getCurrentUserName = getCurrentUserName ?? throw new ArgumentNullException(nameof(getCurrentUserName));
            // The active id must be known before the first LoadPresets, because it decides which
            // row is active and sorted first.
            _activePresetId = GetActivePresetIdSafely();

            Presets = new ObservableCollection<PresetRowViewModel>();
            UnreadablePresets = new ObservableCollection<UnreadablePresetViewModel>();
            // The collections and both navigation commands must exist before LoadPresets runs,
            // since loading fills them and raises CanExecuteChanged on these commands. Previous is
            // enabled only when the cursor is above 0.
            PreviousUnreadablePresetCommand = new DelegateCommand(
                () => MoveUnreadablePreset(-1),
                () => _unreadablePresetIndex > 0);
            // Next is enabled only when a later entry exists. For example, with 3 unreadable files
            // and the cursor at 2, 2 + 1 < 3 is false, so Next is disabled.
            NextUnreadablePresetCommand = new DelegateCommand(
                () => MoveUnreadablePreset(1),
                () => _unreadablePresetIndex + 1 < UnreadablePresets.Count);
            // Uses the open editor's health for the active row instead of re-validating the active
            // configuration during construction.
            LoadPresets(useOpenActiveConfigState: true, library: initialLibrary);

            _searchDebounce = new DispatcherTimer { Interval = SearchDebounceDelay };
            _searchDebounce.Tick += SearchDebounce_OnTick;

            NewPresetCommand = new DelegateCommand<TagMappingPresetDomain>(CreatePreset);
            ImportPresetCommand = new DelegateCommand(ImportPreset);
            // This null check runs after the first load has already happened.
            OpenGlobalSettingsCommand = new DelegateCommand(openGlobalSettings
                ?? throw new ArgumentNullException(nameof(openGlobalSettings)));
            // Reloads with no known health, so the active row's health is recomputed from scratch.
            RetryLoadCommand = new DelegateCommand(() => RefreshPresets());
        }

        public ObservableCollection<PresetRowViewModel> Presets { get; }
        public ObservableCollection<UnreadablePresetViewModel> UnreadablePresets { get; }
        /// <summary>
        /// Relies on the cursor invariant kept by LoadPresets and MoveUnreadablePreset, so indexing
        /// is in range whenever the list is non-empty.
        /// </summary>
        public UnreadablePresetViewModel CurrentUnreadablePreset =>
            UnreadablePresets.Count == 0 ? null : UnreadablePresets[_unreadablePresetIndex];
        /// <summary>
        /// One-based for display. With the cursor at 0 of 3 files this reads "1 / 3".
        /// </summary>
        public string UnreadablePresetPosition => UnreadablePresets.Count == 0 ? "0 / 0"
            : $"{_unreadablePresetIndex + 1} / {UnreadablePresets.Count}";
        public WpfCommand PreviousUnreadablePresetCommand { get; }
        public WpfCommand NextUnreadablePresetCommand { get; }

        /// <summary>
        /// Moves that would leave the range are ignored, so navigation stops at either end instead
        /// of wrapping around.
        /// </summary>
        private void MoveUnreadablePreset(int direction)
        {
            var target = _unreadablePresetIndex + direction;
            if (target < 0 || target >= UnreadablePresets.Count)
                return;
            _unreadablePresetIndex = target;
            NotifyUnreadablePresetNavigation();
        }

        /// <summary>
        /// The casts hold because the constructor creates both commands as DelegateCommand. Raising
        /// CanExecuteChanged lets bound buttons re-evaluate their enabled state after the cursor or
        /// list moves.
        /// </summary>
        private void NotifyUnreadablePresetNavigation()
        {
            OnPropertyChanged(nameof(CurrentUnreadablePreset));
            OnPropertyChanged(nameof(UnreadablePresetPosition));
            ((DelegateCommand)PreviousUnreadablePresetCommand).RaiseCanExecuteChanged();
            ((DelegateCommand)NextUnreadablePresetCommand).RaiseCanExecuteChanged();
        }

        public bool HasUnreadablePresets => UnreadablePresets.Count > 0;
        /// <summary>
        /// Picks the singular wording for exactly one file and the plural wording for any other
        /// count.
        /// </summary>
        public string UnreadablePresetsSummary => UnreadablePresets.Count == 1
            ? "1 preset file could not be read. Your other presets are not affected."
            : $"{UnreadablePresets.Count} preset files could not be read. Your other presets are not affected.";
        public WpfCommand NewPresetCommand { get; }
        public WpfCommand ImportPresetCommand { get; }
        public WpfCommand OpenGlobalSettingsCommand { get; }
        public string SearchText
        {
            get { return _searchText; }
            set
            {
                // The debounce restarts only when the text actually changed. Stop followed by
                // Start resets the interval.
                if (SetProperty(ref _searchText, value))
                {
                    _searchDebounce.Stop();
                    _searchDebounce.Start();
                }
            }
        }
        /// <summary>
        /// False while a load failure or project check is shown, so the empty message never
        /// overlaps those states.
        /// </summary>
        public bool HasNoPresets => !LoadFailed && !IsCheckingProject && Presets.Count == 0;
        /// <summary>
        /// True only when rows exist but every one is filtered out by the search.
        /// </summary>
        public bool HasNoSearchMatches => !LoadFailed && !IsCheckingProject
            && Presets.Count > 0
            && !Presets.Any(row => row.IsSearchMatch);
        public bool LoadFailed
        {
            get { return _loadFailed; }
            private set
            {
                // These computed flags have no backing field, so changing LoadFailed must raise
                // their notifications explicitly.
                if (SetProperty(ref _loadFailed, value))
                    NotifyEmptyStateChanged();
            }
        }

        public string LoadFailureMessage
        {
            get { return _loadFailureMessage; }
            private set { SetProperty(ref _loadFailureMessage, value); }
        }

        public WpfCommand RetryLoadCommand { get; }

        /// <summary>
        /// Raises change events for the three derived visibility properties. Call it after anything
        /// that changes LoadFailed, IsCheckingProject, the row count or search matches.
        /// </summary>
        private void NotifyEmptyStateChanged()
        {
            OnPropertyChanged(nameof(HasNoPresets));
            OnPropertyChanged(nameof(HasNoSearchMatches));
            OnPropertyChanged(nameof(ShowPresetRows));
        }

        /// <summary>
        /// Rows are only worth drawing when we're not still waiting on every
        /// preset's health check. Showing them earlier just flashes the wrong
        /// answer before the real one arrives.
        /// </summary>
        public bool ShowPresetRows => !LoadFailed && !IsCheckingProject;

        /// <summary>
        /// Carries the id of the row the view should scroll to.
        /// </summary>
        public event Action<string> RequestScrollIntoView;
        public string SelectedPresetId => _selectedPresetId;

        /// <summary>
        /// Re-reads the active id from the repository first, since it may have changed outside this
        /// view model. A supplied health value skips re-validation of the active configuration.
        /// </summary>
        public void RefreshPresets(ActiveConfigHealth knownActiveConfigHealth = null)
        {
            _activePresetId = GetActivePresetIdSafely();
            LoadPresets(knownActiveConfigHealth: knownActiveConfigHealth);
            NotifyEmptyStateChanged();
        }

        public void SelectPreset(PresetRowViewModel preset)
        {
            // A null row throws. Selecting this way never requests a scroll.
            Guard.ThrowIfNull(preset, nameof(preset));
            ApplySelection(preset.Id, scrollIntoView: false);
        }

        public void RefreshActiveConfigBlockedState()
        {
            // Keeps the current _activePresetId and takes the active row's health from the open
            // editor. Use it when only the blocked state changed, not the library.
            LoadPresets(useOpenActiveConfigState: true);
            NotifyEmptyStateChanged();
        }

        private void SearchDebounce_OnTick(object sender, EventArgs e)
        {
            // The timer is stopped inside the tick so it fires once per pause in typing.
            RunDeferred("Search", () =>
            {
                _searchDebounce.Stop();
                ApplySearch();
            });
        }

        private void ApplySearch()
        {
            // Rows are hidden by their IsSearchMatch flag rather than removed, so the selection
            // and the collection stay intact while filtering.
            foreach (var preset in Presets)
                preset.IsSearchMatch = MatchesSearch(preset);
            NotifyEmptyStateChanged();
        }

        private bool MatchesSearch(PresetRowViewModel preset)
        {
            // A blank search matches every row. Otherwise it is a case-insensitive substring test
            // against the row's own SearchText, so "duct" matches "Supply Duct".
            return string.IsNullOrWhiteSpace(SearchText)
                || preset.SearchText.Contains(SearchText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only InvalidOperationException is turned into "no active preset". Any other exception
        /// propagates to the caller.
        /// </summary>
        private string GetActivePresetIdSafely()
        {
            try
            {
                return _presetRepository.GetActivePresetId();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds both lists from the library. preferredSelectedId and scrollSelectedIntoView
        /// steer the selection afterwards, and knownActiveConfigHealth avoids re-validating the
        /// active preset.
        /// </summary>
        private void LoadPresets(
            bool useOpenActiveConfigState = false,
            string preferredSelectedId = null,
            bool scrollSelectedIntoView = false,
            ActiveConfigHealth knownActiveConfigHealth = null,
            PresetLibraryReadResult library = null)
        {
            try
            {
                // A library passed in is used once. Otherwise the repository is read on every
                // call.
                library = library ?? _presetRepository.ReadLibrary();
                if (library is PresetLibraryReadResult.Unavailable unavailable)
                {
                    // Returns before the rows are cleared, so the previous rows stay in the
                    // collection and are hidden through LoadFailed.
                    ShowLibraryFailure(DescribeFailure(unavailable.Failure));
                    return;
                }
                // Any result that is not Unavailable is treated as a Listed result.
                var entries = ((PresetLibraryReadResult.Listed)library).Entries;
                var presets = entries
                    .OfType<PresetLibraryEntry.Readable>()
                    .Select(entry => entry.Preset)
                    .ToList();
                // Each unreadable entry gets DeleteUnreadablePreset as its delete action, so
                // deletion routes back through this view model.
                var unreadablePresets = entries
                    .OfType<PresetLibraryEntry.Unreadable>()
                    .Select(entry => new UnreadablePresetViewModel(
                        entry.PresetId,
                        entry.Failure,
                        DeleteUnreadablePreset))
                    .ToList();
                // Falls back to the HVAC domain when there is no active id or the active preset is
                // not among the readable entries.
                var activeDomain = presets.FirstOrDefault(preset =>
                    string.Equals(preset.Id, _activePresetId, StringComparison.OrdinalIgnoreCase))?.Domain
                    ?? TagMappingPresetDomain.HVAC;
                var openActiveConfigHealth = ComputeActiveConfigHealth(
                    useOpenActiveConfigState,
                    knownActiveConfigHealth,
                    activeDomain);

                var rowViewModels = new List<PresetRowViewModel>();
                // OrderBy on a bool sorts false before true, so the active preset (key false)
                // comes first. OrderBy is stable, so the remaining presets keep the library's
                // order.
                foreach (var preset in presets.OrderBy(p => !string.Equals(p.Id, _activePresetId, StringComparison.OrdinalIgnoreCase)))
                {
                    var isActive = string.Equals(preset.Id, _activePresetId, StringComparison.OrdinalIgnoreCase);
                    // Only the active row receives a health value. Every other row gets null.
                    rowViewModels.Add(new PresetRowViewModel(
                        preset.Id,
                        preset.Name,
                        preset.LastModifiedUtc,
                        preset.CreatedBy,
                        preset.TagBindingCount,
                        preset.FilePath,
                        canDelete: preset.CanDelete,
                        domain: preset.Domain,
                        isActive: isActive,
                        activeHealth: isActive ? openActiveConfigHealth : null,
                        applyPreset: ApplyPreset,
                        editSetup: EditSetup,
                        openIssues: OpenIssues,
                        editPreset: EditPreset,
                        exportPreset: ExportPreset,
                        duplicatePreset: DuplicatePreset,
                        deletePreset: DeletePreset));
                }

                // All rows are built before the collection is cleared, so the view sees one clear
                // followed by the adds.
                Presets.Clear();
                foreach (var row in rowViewModels)
                {
                    // Search state is set before the row is added, so a non-empty filter applies
                    // from the moment the row appears.
                    row.IsSearchMatch = MatchesSearch(row);
                    Presets.Add(row);
                }

                // Restore the user's place among unreadable files after a
                // reload. This matters because the first/second row does not
                // have a fixed identity: deleting it can promote another row.
                var currentUnreadableId = CurrentUnreadablePreset?.PresetId;
                UnreadablePresets.Clear();
                foreach (var preset in unreadablePresets)
                    UnreadablePresets.Add(preset);
                // When the previously viewed file is gone, the old index is clamped. For example,
                // viewing index 1 of three files and deleting it leaves two files, and min(1, 1) =
                // 1 now shows the former third file. With an empty list, max(0, min(1, -1)) = 0.
                var currentUnreadableIndex = UnreadablePresets.ToList()
                    .FindIndex(row => string.Equals(
                        row.PresetId,
                        currentUnreadableId,
                        StringComparison.OrdinalIgnoreCase));
                _unreadablePresetIndex = currentUnreadableIndex >= 0
                    ? currentUnreadableIndex
                    : Math.Max(0, Math.Min(_unreadablePresetIndex, UnreadablePresets.Count - 1));
                NotifyUnreadablePresetNavigation();
                OnPropertyChanged(nameof(HasUnreadablePresets));
                OnPropertyChanged(nameof(UnreadablePresetsSummary));
                // Must run after both lists are refilled, because eligibility depends on their
                // combined count.
                RefreshDeleteEligibility();

                // The selection is resolved against the freshly built rows, not the bound
                // collection, and then applied to the rows now in Presets.
                var selectedId = ResolveSelectionId(rowViewModels, preferredSelectedId);
                ApplySelection(selectedId, scrollSelectedIntoView);
                // A successful load clears any earlier failure message and state.
                LoadFailureMessage = string.Empty;
                LoadFailed = false;
                NotifyEmptyStateChanged();
            }
            catch (InvalidOperationException exception)
            {
                // Repository errors raised during the load become the visible failure state
                // instead of escaping to the caller.
                ShowLibraryFailure(exception.Message);
            }
        }

        /// <summary>
        /// Besides setting the failure state, it reports the same message as an issue through the
        /// result callback.
        /// </summary>
        private void ShowLibraryFailure(string message)
        {
            LoadFailureMessage = message;
            LoadFailed = true;
            _applyResultHandler(PresetApplyResult.Issue(message));
        }

        /// <summary>
        /// Appends the recovery instruction after a single space only when it is not blank.
        /// </summary>
        private static string DescribeFailure(Compute.Configuration.ConfigurationFileFailure failure)
        {
            return string.IsNullOrWhiteSpace(failure.RecoveryInstruction)
                ? failure.Message
                : failure.Message + " " + failure.RecoveryInstruction;
        }

        /// <summary>
        /// Returns the preferred id if a row has it, otherwise the current selection if it still
        /// exists, otherwise the first row's id. It returns null when there are no rows. For
        /// example, with the preferred id missing and the current selection deleted, the first row
        /// is chosen.
        /// </summary>
        private string ResolveSelectionId(IReadOnlyList<PresetRowViewModel> presets, string preferredSelectedId)
        {
            if (presets.Count == 0)
                return null;

            if (!string.IsNullOrWhiteSpace(preferredSelectedId))
            {
                if (presets.Any(preset => string.Equals(preset.Id, preferredSelectedId, StringComparison.OrdinalIgnoreCase)))
                    return preferredSelectedId;
            }

            if (!string.IsNullOrWhiteSpace(_selectedPresetId))
            {
                if (presets.Any(preset => string.Equals(preset.Id, _selectedPresetId, StringComparison.OrdinalIgnoreCase)))
                    return _selectedPresetId;
            }

            return presets[0].Id;
        }

        private void ApplySelection(string presetId, bool scrollIntoView)
        {
            // A blank id clears the selection, leaving every row unselected.
            _selectedPresetId = string.IsNullOrWhiteSpace(presetId) ? null : presetId;
            foreach (var preset in Presets)
            {
                preset.IsSelected = !string.IsNullOrWhiteSpace(_selectedPresetId)
                    && string.Equals(preset.Id, _selectedPresetId, StringComparison.OrdinalIgnoreCase);
            }

            if (scrollIntoView && !string.IsNullOrWhiteSpace(_selectedPresetId))
                RequestScrollIntoView?.Invoke(_selectedPresetId);
        }

        /// <summary>
        /// Uses the open editor's current health when the caller has one.
        /// </summary>
        private ActiveConfigHealth ComputeActiveConfigHealth(
            bool useOpenActiveConfigState,
            ActiveConfigHealth knownActiveConfigHealth,
            TagMappingPresetDomain activeDomain)
        {
            // The order of precedence is: no active preset gives null, a caller-supplied health
            // wins, then the open editor's health, and only then is the active configuration
            // validated here.
            if (string.IsNullOrWhiteSpace(_activePresetId))
                return null;

            if (knownActiveConfigHealth != null)
                return knownActiveConfigHealth;

            if (useOpenActiveConfigState)
                return _getOpenActiveConfigHealth();

            try
            {
                // The active configuration is scoped to the active preset's domain before
                // validation. A null result counts as unreadable.
                var activeConfig = ConfigEditorMappingScope.Normalize(_getActiveConfig(), activeDomain);
                if (activeConfig == null)
                    return ActiveConfigHealth.Unreadable;
                var projectIssues = _projectValidator(activeConfig);
                var blockingCount = projectIssues.Count(
                    issue => issue.Severity == ConfigIssueSeverity.Blocking);
                // A health built here never has CannotRead set; only the blocking count
                // varies.
                return new ActiveConfigHealth(
                    CannotRead: false,
                    BlockingIssueCount: blockingCount);
            }
            catch (InvalidOperationException)
            {
                return ActiveConfigHealth.Unreadable;
            }
        }

        /// <summary>
        /// Reloads the list with the new preset selected and scrolled into view, opens its setup,
        /// then reports success. The health argument is read from the old active row before
        /// LoadPresets replaces the rows, so the reload reuses it instead of re-validating.
        /// </summary>
        private void OpenCreatedPreset(
            TagMappingPresetSummary preset,
            string statusMessage,
            bool validateAgainstProject = true)
        {
            LoadPresets(
                preferredSelectedId: preset.Id,
                scrollSelectedIntoView: true,
                knownActiveConfigHealth: Presets.FirstOrDefault(row => row.IsActive)?.ActiveHealth);
            NotifyEmptyStateChanged();
            _editSetup(preset.Id, preset.Name, validateAgainstProject);
            _applyResultHandler(PresetApplyResult.Success(
                statusMessage,
                validateAgainstProject));
        }

        /// <summary>
        /// A freshly created preset opens without validation against the project. The current user
        /// name is recorded as its creator.
        /// </summary>
        private void CreatePreset(TagMappingPresetDomain domain)
        {
            try
            {
                var preset = _presetRepository.CreatePreset(GetCurrentUserName(), domain);
                OpenCreatedPreset(preset, "Created " + preset.Name + ".", validateAgainstProject: false);
            }
            catch (InvalidOperationException exception)
            {
                _applyResultHandler(PresetApplyResult.Issue(exception.Message));
            }
        }

        public bool IsApplyingPreset
        {
            get { return _isApplyingPreset; }
            private set { SetProperty(ref _isApplyingPreset, value); }
        }

        /// <summary>
        /// Ignores a second apply while one is running. The async work runs fire-and-forget through
        /// SafeCallback, so this handler returns immediately.
        /// </summary>
        private void ApplyPreset(PresetRowViewModel preset)
        {
            if (IsApplyingPreset)
                return;

            SafeCallback.FireAndForget(
                "ConfigEditor.Presets.ApplyPreset",
                () => ApplyPresetAsync(preset),
                null);
        }

        /// <summary>
        /// The flow is: confirm, load the setup, activate, then either report a failure outcome or
        /// mark this row active and report according to its issue counts.
        /// </summary>
        private async Task ApplyPresetAsync(PresetRowViewModel preset)
        {
            if (!_confirmApplyPreset())
            {
                _applyResultHandler(PresetApplyResult.Info("Use preset cancelled."));
                return;
            }

            // Set before the await so both the row and the page show progress. The finally block
            // clears them on every exit path, including the early returns in the switch.
            preset.IsApplying = true;
            IsApplyingPreset = true;

            try
            {
                // The setup is loaded before activation and handed to _activePresetConfigChanged
                // once activation succeeds.
                var presetSetup = _presetRepository.LoadPresetSetup(preset.Id);
                var outcome = await _activatePreset(
                    preset.Id,
                    PresetProjectIssuePolicy.ApplyDespiteIssues);

                // The guarded NotApplied case must stay above the unguarded one, which handles
                // every remaining NotApplied.
                switch (outcome)
                {
                    case PresetActivationOutcome.NotApplied notApplied
                        when notApplied.Failure != null:
                        _applyResultHandler(PresetApplyResult.ConfigUnavailable(
                            notApplied.Failure.Message));
                        ShowConfigurationFailureMessage(notApplied.Failure);
                        return;

                    case PresetActivationOutcome.NotApplied _:
                        _applyResultHandler(PresetApplyResult.ConfigDamaged(preset.Name));
                        ShowCouldNotApplyMessage(preset.Name);
                        return;

                    case PresetActivationOutcome.RecoveryRequired recoveryRequired:
                        // The in-memory setup is still whatever was open at
                        // the time, which no longer matches disk. Reload
                        // rather than keep editing something we can't trust.
                        _applyResultHandler(PresetApplyResult.ConfigUnavailable(
                            recoveryRequired.Failure.Message));
                        ShowConfigurationFailureMessage(recoveryRequired.Failure);
                        // Reloads the whole list, re-reading the active id from the repository.
                        RefreshPresets();
                        return;
                }

                // Any outcome not matched above is treated as Applied.
                var presetIssues = ToConfigEditorIssues(
                    ((PresetActivationOutcome.Applied)outcome).Issues);
                var blockingCount = presetIssues.Count(
                    issue => issue.Severity == ConfigIssueSeverity.Blocking);

                // Clears the active flag and health on every row so only the newly applied row
                // shows them.
                foreach (var existing in Presets)
                {
                    existing.IsActive = false;
                    existing.ActiveHealth = null;
                }

                _activePresetId = preset.Id;
                preset.IsActive = true;
                // Runs after _activePresetId changes, because whether an unreadable file can be
                // deleted depends on the active id.
                RefreshDeleteEligibility();
                // Health here comes from the issues returned by activation, not from
                // _projectValidator.
                preset.ActiveHealth = new ActiveConfigHealth(
                    CannotRead: false,
                    BlockingIssueCount: blockingCount);

                _activePresetConfigChanged(preset.Id, preset.Name, presetSetup);

                // Blocking issues produce AppliedWithBlockingIssues and a message box counting all
                // issues, warnings included. Warnings alone produce a Warnings result. No issues
                // at all reports "Ready".
                if (blockingCount > 0)
                {
                    _applyResultHandler(PresetApplyResult.AppliedWithBlockingIssues(
                        presetIssues,
                        preset.Id,
                        preset.Name));
                    ShowAppliedWithIssuesMessage(presetIssues.Count);
                }
                else if (presetIssues.Count > 0)
                {
                    _applyResultHandler(PresetApplyResult.Warnings(presetIssues));
                }
                else
                {
                    _applyResultHandler(PresetApplyResult.Success("Ready", validateAgainstProject: true));
                }
            }
            catch (ConfigurationFileException exception)
            {
                // Configuration file failures report the failure message and show its recovery
                // instruction. Other InvalidOperationExceptions are reported as a damaged preset.
                _applyResultHandler(PresetApplyResult.ConfigUnavailable(
                    exception.Failure.Message));
                ShowConfigurationFailureMessage(exception.Failure);
            }
            catch (InvalidOperationException)
            {
                _applyResultHandler(PresetApplyResult.ConfigDamaged(preset.Name));
                ShowCouldNotApplyMessage(preset.Name);
            }
            finally
            {
                preset.IsApplying = false;
                IsApplyingPreset = false;
            }
        }

        private static void ShowAppliedWithIssuesMessage(int issueCount)
        {
            // "1 issue" for exactly one issue, otherwise the count followed by "issues".
            var issuesWord = issueCount == 1 ? "1 issue" : $"{issueCount} issues";
            MessageBox.Show(
                "Preset is now in use with " + issuesWord + ". Fix them from the Issues page.",
                "Preset In Use",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        internal static void ShowConfigurationFailureMessage(Compute.Configuration.ConfigurationFileFailure failure)
        {
            // The recovery instruction always follows a blank line, even when it is empty.
            MessageBox.Show(
                failure.Message + "\n\n" + failure.RecoveryInstruction,
                "Configuration Needs Attention",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        internal static void ShowCouldNotApplyMessage(string presetName)
        {
            MessageBox.Show(
                "Could not use \"" + presetName + "\". Create a new preset or import a valid preset .json file.",
                "Could Not Use Preset",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        private static IReadOnlyList<ConfigEditorIssue> ToConfigEditorIssues(
            IReadOnlyList<PresetProjectIssue> issues)
        {
            // An issue without a target points at the Presets page. IsBlocking maps to Blocking
            // severity, and everything else becomes a Warning.
            return issues.Select(issue => new ConfigEditorIssue(
                issue.Title,
                issue.Description,
                issue.Target ?? ConfigEditorIssueTarget.PageOnly("Presets"),
                issue.IsBlocking ? ConfigIssueSeverity.Blocking : ConfigIssueSeverity.Warning)).ToArray();
        }

        private string GetCurrentUserName()
        {
            // The name is trimmed first, and a blank or null name falls back to "Galvoto".
            var currentUserName = _getCurrentUserName()?.Trim();
            // Used as the creator name when creating or duplicating a preset.
            return string.IsNullOrWhiteSpace(currentUserName)
                ? "Galvoto"
                : currentUserName;
        }

        /// <summary>
        /// The copy can be made in a different domain from the source. Unlike a new preset, it
        /// opens with validation against the project.
        /// </summary>
        private void DuplicatePreset(PresetRowViewModel preset, TagMappingPresetDomain domain)
        {
            try
            {
                var duplicate = _presetRepository.DuplicatePreset(
                    preset.Id,
                    GetCurrentUserName(),
                    domain);
                OpenCreatedPreset(
                    duplicate,
                    "Created " + duplicate.Name + ".",
                    validateAgainstProject: true);
            }
            catch (InvalidOperationException exception)
            {
                _applyResultHandler(PresetApplyResult.Issue(exception.Message));
            }
        }

        private void EditSetup(PresetRowViewModel preset)
        {
            // Selects the row first so the list reflects which preset is being edited, then opens
            // its setup with project validation on.
            ApplySelection(preset.Id, scrollIntoView: false);
            _editSetup(preset.Id, preset.Name, true);
        }

        private void OpenIssues(PresetRowViewModel preset)
        {
            ApplySelection(preset.Id, scrollIntoView: false);
            _openIssues(preset.Id, preset.Name);
        }

        /// <summary>
        /// Acts as a toggle. The first call enters edit mode with a draft copy of the name, and the
        /// next call commits the draft.
        /// </summary>
        private void EditPreset(PresetRowViewModel preset)
        {
            if (!preset.IsEditing)
            {
                preset.DraftName = preset.Name;
                preset.IsEditing = true;
                return;
            }

            var originalName = preset.Name;
            // The draft is trimmed, so " Ducts " is saved as "Ducts".
            var newName = preset.DraftName.Trim();

            if (newName.Length == 0)
            {
                preset.RevertDraftName();
                preset.IsEditing = false;
                _applyResultHandler(PresetApplyResult.ValidationIssue("Preset name cannot be empty."));
                return;
            }

            // The comparison is ordinal, so changing only letter case still counts as a rename.
            if (string.Equals(originalName, newName, StringComparison.Ordinal))
            {
                preset.RevertDraftName();
                preset.IsEditing = false;
                return;
            }

            try
            {
                var renamed = _presetRepository.RenamePreset(preset.Id, newName);
                // Reloads to show the new name. No preferred id is passed, so the current
                // selection is kept through _selectedPresetId.
                LoadPresets(
                    scrollSelectedIntoView: false,
                    knownActiveConfigHealth: Presets.FirstOrDefault(row => row.IsActive)?.ActiveHealth);
                NotifyEmptyStateChanged();
                _presetRenamed(renamed.Id, renamed.Name);
                _applyResultHandler(PresetApplyResult.Success("Renamed to " + renamed.Name + ".", validateAgainstProject: true));
            }
            catch (InvalidOperationException exception)
            {
                preset.RevertDraftName();
                preset.IsEditing = false;
                _applyResultHandler(PresetApplyResult.ValidationIssue(exception.Message));
            }
        }

        /// <summary>
        /// The active preset is refused before any prompt. After a confirmed delete, the row is
        /// removed in place rather than by reloading the library.
        /// </summary>
        private void DeletePreset(PresetRowViewModel preset)
        {
            if (preset.IsActive)
            {
                _applyResultHandler(PresetApplyResult.Issue("The active preset cannot be deleted."));
                return;
            }

            try
            {
                // The name is captured before deletion so the status message can still use it.
                var presetName = preset.Name;
                var confirm = MessageBox.Show(
                    "Delete preset '" + presetName + "'?",
                    "Delete Preset",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes)
                {
                    _applyResultHandler(PresetApplyResult.Info("Delete cancelled."));
                    return;
                }

                _presetRepository.DeletePreset(preset.Id);
                RemoveDeletedPresetRow(preset);
                NotifyEmptyStateChanged();
                _applyResultHandler(PresetApplyResult.Info("Deleted " + presetName + "."));
            }
            catch (InvalidOperationException exception)
            {
                _applyResultHandler(PresetApplyResult.Issue(exception.Message));
            }
        }

        private void DeleteUnreadablePreset(UnreadablePresetViewModel preset)
        {
            // Returns without a prompt when deletion is not allowed, such as the last remaining
            // file or the active preset's id.
            if (!preset.CanDelete)
                return;

            var confirm = MessageBox.Show(
                "Delete unreadable preset file '" + preset.FileName + "'? This permanently deletes the file.",
                "Delete Preset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;

            // After deleting, the library is reloaded and LoadPresets keeps the unreadable-file
            // cursor in range. IO and access errors are caught here as well as repository errors.
            try
            {
                _presetRepository.DeletePreset(preset.PresetId);
                LoadPresets(
                    knownActiveConfigHealth: Presets.FirstOrDefault(row => row.IsActive)?.ActiveHealth);
                _applyResultHandler(PresetApplyResult.Info("Deleted " + preset.FileName + "."));
            }
            catch (Exception exception) when (
                exception is InvalidOperationException
                || exception is IOException
                || exception is UnauthorizedAccessException)
            {
                _applyResultHandler(PresetApplyResult.Issue(
                    "Could not delete '" + preset.FileName + "'. " + exception.Message));
            }
        }

        /// <summary>
        /// Nothing can be deleted when readable and unreadable presets total one or fewer. For
        /// example, one readable preset plus one unreadable file gives 2, so both can be deleted.
        /// An unreadable file whose id matches the active preset stays undeletable.
        /// </summary>
        private void RefreshDeleteEligibility()
        {
            var totalPresetCount = Presets.Count + UnreadablePresets.Count;
            var canDelete = totalPresetCount > 1;
            foreach (var preset in Presets)
                preset.CanDelete = canDelete;
            foreach (var preset in UnreadablePresets)
                preset.CanDelete = canDelete
                    && !string.Equals(preset.PresetId, _activePresetId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If the deleted row was selected, its id no longer matches any remaining row, so
        /// ResolveSelectionId falls back to the first row, or to no selection when the list is now
        /// empty.
        /// </summary>
        internal void RemoveDeletedPresetRow(PresetRowViewModel deletedPreset)
        {
            Guard.ThrowIfNull(deletedPreset, nameof(deletedPreset));
            var wasSelected = string.Equals(_selectedPresetId, deletedPreset.Id, StringComparison.OrdinalIgnoreCase);
            Presets.Remove(deletedPreset);
            RefreshDeleteEligibility();

            if (wasSelected)
            {
                var nextSelectedId = ResolveSelectionId(Presets, preferredSelectedId: null);
                ApplySelection(nextSelectedId, scrollIntoView: false);
            }
        }

        /// <summary>
        /// Export goes through the file store, loading the preset from its stored path and writing
        /// it to the chosen path rather than copying the file. Cancelling the dialog reports an
        /// info message.
        /// </summary>
        private void ExportPreset(PresetRowViewModel preset)
        {
            try
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Export preset",
                    Filter = "Preset JSON Files (*.preset.json)|*.preset.json",
                    AddExtension = true,
                    DefaultExt = ".preset.json",
                    OverwritePrompt = true,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    FileName = BuildSuggestedExportFileName(preset.Name)
                };

                if (dialog.ShowDialog() != true)
                {
                    _applyResultHandler(PresetApplyResult.Info("Export cancelled."));
                    return;
                }

                var exportedPreset = _configFileStore.LoadPreset(preset.FilePath);
                _configFileStore.WritePreset(dialog.FileName, exportedPreset);
                _applyResultHandler(PresetApplyResult.Success("Exported " + preset.Name + ".", validateAgainstProject: true));
            }
            catch (InvalidOperationException exception)
            {
                _applyResultHandler(PresetApplyResult.ValidationIssue(exception.Message));
            }
        }

        /// <summary>
        /// Cancelling the file dialog returns silently. A chosen file is read through the file
        /// store, added to the library by the repository, then opened like a new preset.
        /// </summary>
        private void ImportPreset()
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select preset file",
                    Filter = "Preset JSON Files (*.json)|*.json",
                    Multiselect = false,
                    CheckFileExists = true,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                if (dialog.ShowDialog() != true)
                    return;

                // The extension is checked again because the dialog's filter does not stop a file
                // with another extension from being chosen.
                if (!string.Equals(
                    Path.GetExtension(dialog.FileName),
                    ".json",
                    StringComparison.OrdinalIgnoreCase))
                {
                    _applyResultHandler(PresetApplyResult.ValidationIssue("Choose a .json preset file."));
                    return;
                }

                var importedPreset = _configFileStore.LoadPreset(dialog.FileName);
                var preset = _presetRepository.ImportPreset(importedPreset);
                OpenCreatedPreset(
                    preset,
                    "Imported " + preset.Name + ".",
                    validateAgainstProject: true);
            }
            catch (InvalidOperationException exception)
            {
                _applyResultHandler(PresetApplyResult.ValidationIssue(exception.Message));
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with '-', trims the result and
        /// falls back to "preset" when nothing remains. For example, "Ducts/Pipes" becomes
        /// "Ducts-Pipes.preset.json".
        /// </summary>
        private static string BuildSuggestedExportFileName(string presetName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var safeBaseName = new string(presetName
                .Select(ch => invalidChars.Contains(ch) ? '-' : ch)
                .ToArray())
                .Trim();

            if (safeBaseName.Length == 0)
                safeBaseName = "preset";

            return safeBaseName + ".preset.json";
        }
    }
}
