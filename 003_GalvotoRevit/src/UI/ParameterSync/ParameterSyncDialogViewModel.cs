/*
 * Drives a parameter-sync dialog that keeps an ordered list of sections, each tying a Revit
 * element group and scope to source-to-target parameter mappings. Edits from the view arrive as
 * section-id calls; most are refused while any section is busy. Each edit changes the row, clears
 * its readout and ends in RefreshState, which revalidates target claims across sections, rebuilds
 * the State snapshot and re-raises command availability. Verify and Change run for one section or
 * top to bottom: the section is marked busy, the UI gets to render, the runner is called, and then
 * per-mapping messages are written or the earlier readout is restored. Scope catalogs and
 * parameter coverage are cached for the dialog's life, and settings are loaded by Initialize and
 * written by SaveSettings under the project key.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Owns every section row it creates and disposes each one when it is removed, skipped during load,
/// or cleared by Dispose. Sections stays empty until Initialize runs, which either restores saved
/// sections or adds one blank section.
/// </summary>
public sealed class ParameterSyncDialogViewModel : ObservableObject, IParameterSyncDialogViewModel, IDisposable
{
    /// <summary>
    /// Shown whenever a mapping has no result: after a reset, or when a Verify or Change result
    /// carries no entry for that mapping's id.
    /// </summary>
    private const string InitialMessage = "Press Verify to check this section.";
    private const string VerifyingMessage = "Checking parameters...";
    private const string ChangingMessage = "Updating unmatched elements...";
    /// <summary>
    /// Written by ApplyNotInView in place of running the section, so the user sees why nothing
    /// happened.
    /// </summary>
    private const string NotInViewMessage = "Not in this view. Nothing to sync.";
    private readonly IParameterSyncCatalogService _catalogService;
    private readonly IParameterSyncSectionRunner _sectionRunner;
    private readonly IParameterSyncDialogFeedbackService _feedbackService;
    private readonly IParameterSyncTelemetryReporter _telemetryReporter;
    private readonly IRevitContextAccessor _contextAccessor;
    private readonly IParameterSyncSettingsStore _settingsStore;
    /// <summary>
    /// A trimmed project key, or empty; an empty or whitespace key turns off both loading and
    /// saving.
    /// </summary>
    private readonly string _projectKey;
    /// <summary>
    /// Read once in the constructor and handed by reference to every section row as its group list.
    /// </summary>
    private readonly IReadOnlyList<ParameterSyncRevitElementGroupOption> _availableGroups;
    private readonly DelegateCommand _addSectionCommand;
    private readonly DelegateCommand _cancelCommand;
    private readonly DelegateCommand _verifyCommand;
    private readonly DelegateCommand _changeAllCommand;
    /// <summary>
    /// Catalogs are kept per element group for the life of the dialog and are only cleared by
    /// Dispose.
    /// </summary>
    private readonly Dictionary<ParameterSyncRevitElementGroup, ParameterSyncScopeCatalog> _scopeCatalogCache = [];
    /// <summary>
    /// Keyed by the scope's cache key with ordinal comparison, so two sections with equal keys
    /// share one coverage list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ParameterSyncParameterCoverage>>
        _coverageCache = new(StringComparer.Ordinal);
    /// <summary>
    /// True only while Verify-all or Change-all loops; it is only reported through State, while
    /// command availability comes from the busy flags.
    /// </summary>
    private bool _isRunningTopToBottomOperation;
    private bool _isDisposed;

    public ParameterSyncDialogViewModel(
        IParameterSyncCatalogService catalogService,
        IParameterSyncSectionRunner sectionRunner,
        IParameterSyncDialogFeedbackService feedbackService,
        IParameterSyncTelemetryReporter telemetryReporter,
        IRevitContextAccessor contextAccessor,
        IParameterSyncSettingsStore settingsStore,
        IActiveProjectPresetContextReader? projectContextReader = null)
    {
        _catalogService = catalogService;
        _sectionRunner = sectionRunner;
        _feedbackService = feedbackService;
        _telemetryReporter = telemetryReporter;
        _contextAccessor = contextAccessor;
        _settingsStore = settingsStore;
        // Resolved before anything else, because Initialize and SaveSettings read it to decide
        // whether persistence is on.
        _projectKey = ResolveProjectKey(projectContextReader);
        // The group list is fetched once here; later sections reuse this list instead of asking
        // the catalog service again.
        _availableGroups = _catalogService.ReadRevitElementGroups();
        _addSectionCommand = new DelegateCommand(AddSection, () => CanAddSection);
        // Cancel asks the view to close with false and is disabled while any section is busy.
        _cancelCommand = new DelegateCommand(() => RequestClose?.Invoke(false), () => !IsAnySectionBusy);
        // The run is started through SafeCallback.FireAndForget under a named label, so Execute
        // returns before it ends; RunVerifyAsync checks CanVerify again itself.
        _verifyCommand = new DelegateCommand(
            () => SafeCallback.FireAndForget("ParameterSync.Verify", RunVerifyAsync),
            () => CanVerify);
        _changeAllCommand = new DelegateCommand(
            () => SafeCallback.FireAndForget("ParameterSync.ChangeAll", RunChangeAllAsync),
            () => CanChangeAll);
        Sections = [];
        // Built while Sections is still empty, so bindings have a snapshot before Initialize adds
        // any section.
        State = BuildState();
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<ParameterSyncSectionRowViewModel> Sections { get; }

    public ParameterSyncDialogState State { get; private set; }

    /// <summary>
    /// Recomputed on every read by scanning all sections, so it always reflects the rows' current
    /// busy state.
    /// </summary>
    public bool IsAnySectionBusy => Sections.Any(section => section.IsBusy);

    public bool CanAddSection => !IsAnySectionBusy;

    public bool CanMutateSections => !IsAnySectionBusy;

    /// <summary>
    /// Needs at least one section; both Verify and Change-all stay disabled on an empty dialog.
    /// </summary>
    public bool CanVerify => Sections.Count > 0 && !IsAnySectionBusy;

    public bool CanChangeAll => Sections.Count > 0 && !IsAnySectionBusy;

    public System.Windows.Input.ICommand AddSectionCommand => _addSectionCommand;

    public System.Windows.Input.ICommand CancelCommand => _cancelCommand;

    public System.Windows.Input.ICommand VerifyCommand => _verifyCommand;

    public System.Windows.Input.ICommand ChangeAllCommand => _changeAllCommand;

    /// <summary>
    /// Calling this again once any section exists does nothing.
    /// </summary>
    public void Initialize()
    {
        if (Sections.Count > 0)
        {
            return;
        }

        // With no usable project key the store is not asked at all, and the dialog starts with one
        // blank section.
        var savedSettings = string.IsNullOrWhiteSpace(_projectKey) ? null : _settingsStore.Load(_projectKey);
        // Matches only when settings are present and hold at least one saved section.
        if (savedSettings is { Sections.Count: > 0 })
        {
            try
            {
                LoadSavedSections(savedSettings);
                // Every saved section can be skipped during load, leaving zero rows; control then
                // falls through to the blank-section fallback.
                if (Sections.Count > 0)
                {
                    Trail.Checkpoint("ParameterSync.Settings.Load", $"sections={Sections.Count}");
                    RefreshState();
                    return;
                }
            }
            catch
            {
                // A load that throws is thrown away whole, so the fallback starts from an empty
                // list instead of a partial one.
                Sections.Clear();
            }
        }

        // Logged as "none" both when nothing was saved and when the saved data produced no usable
        // section.
        Trail.Checkpoint("ParameterSync.Settings.Load", "none");
        AddSection();
    }

    /// <summary>
    /// Writes only sections that have a scope and at least one complete pair. For example, three
    /// rows where one has no scope and one has only a source picked produce one saved section. Save
    /// is called even when the list is empty.
    /// </summary>
    public void SaveSettings()
    {
        if (string.IsNullOrWhiteSpace(_projectKey))
        {
            return;
        }

        var sections = new List<ParameterSyncSectionSetting>();
        foreach (var section in Sections)
        {
            if (section.Scope is not { } scope)
            {
                continue;
            }

            var mappings = new List<ParameterSyncParameterMappingSetting>();
            foreach (var mapping in section.ParameterMappings)
            {
                // A half-filled pair is dropped from the saved copy only; the row itself keeps it.
                if (mapping.SelectedSourceParameter is not null && mapping.SelectedTargetParameter is not null)
                {
                    mappings.Add(new ParameterSyncParameterMappingSetting(
                        mapping.SelectedSourceParameter,
                        mapping.SelectedTargetParameter));
                }
            }

            if (mappings.Count == 0)
            {
                continue;
            }

            // The scope and its pairs are turned into the stored form by the migration helper,
            // which LoadSavedSections reads back with ReadScope.
            sections.Add(ParameterSyncSettingsMigration.WriteScope(scope, mappings));
        }

        Trail.Checkpoint("ParameterSync.Settings.Save", $"sections={sections.Count}");
        _settingsStore.Save(_projectKey, new ParameterSyncToolSettings(sections));
    }

    /// <summary>
    /// With no context reader the fixed key "test-project" is used. If reading the context throws,
    /// or it has no key, the result is empty and persistence is off.
    /// </summary>
    private static string ResolveProjectKey(IActiveProjectPresetContextReader? projectContextReader)
    {
        if (projectContextReader is null)
        {
            return "test-project";
        }

        try
        {
            return projectContextReader.ReadCurrent().ProjectKey?.Trim() ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Ignored while any section is busy or when the id is unknown. The row is taken out of the
    /// list before it is disposed, and RefreshState then renumbers the remaining rows.
    /// </summary>
    public void RemoveSection(Guid sectionId)
    {
        if (IsAnySectionBusy)
        {
            return;
        }

        var section = FindSection(sectionId);
        if (section is null)
        {
            return;
        }

        Sections.Remove(section);
        section.Dispose();
        RefreshState();
    }

    /// <summary>
    /// Safe to call more than once; only the first call disposes rows and empties the caches.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        // Loops over a copy of the collection; the list itself is cleared afterwards in one step.
        foreach (var section in Sections.ToArray())
        {
            section.Dispose();
        }

        Sections.Clear();
        _scopeCatalogCache.Clear();
        _coverageCache.Clear();
        // Drops every subscriber so the view model no longer holds references to the dialog.
        RequestClose = null;
    }

    /// <summary>
    /// Copies the group, catalog and each mapping's picks into a new row with a fresh id, placed
    /// right after the source. Scope and coverage are not copied, so the duplicate starts with no
    /// scope and a None indicator.
    /// </summary>
    public void DuplicateSection(Guid sectionId)
    {
        if (IsAnySectionBusy)
        {
            return;
        }

        var source = FindSection(sectionId);
        if (source is null)
        {
            return;
        }

        var index = Sections.IndexOf(source);
        var duplicate = new ParameterSyncSectionRowViewModel
        {
            SectionId = Guid.NewGuid(),
            AvailableRevitGroups = _availableGroups,
            SelectedRevitGroup = source.SelectedRevitGroup,
            Catalog = source.Catalog,
            IndicatorState = ParameterSyncSectionIndicatorState.None
        };
        // Pairs are copied as they stand, including halves that are still null.
        foreach (var mapping in source.ParameterMappings)
        {
            duplicate.AddMapping(mapping.SelectedSourceParameter, mapping.SelectedTargetParameter);
        }

        // A source with no mappings still yields a duplicate holding one blank mapping, the same
        // shape AddSection creates.
        if (duplicate.ParameterMappings.Count == 0)
        {
            duplicate.AddMapping(null, null);
        }

        // If the source's position is out of range the duplicate is appended at the end; otherwise
        // it goes directly below the source.
        if (index < 0 || index >= Sections.Count)
        {
            Sections.Add(duplicate);
        }
        else
        {
            Sections.Insert(index + 1, duplicate);
        }

        RefreshState();
    }

    public void AddParameterMapping(Guid sectionId)
    {
        if (IsAnySectionBusy)
        {
            return;
        }

        var section = FindSection(sectionId);
        if (section is null)
        {
            return;
        }

        // Adds an empty pair; its pickers are filled later through SelectSourceParameter and
        // SelectTargetParameter.
        section.AddMapping(null, null);
        RefreshState();
    }

    public void RemoveParameterMapping(Guid sectionId, Guid mappingId)
    {
        if (IsAnySectionBusy)
        {
            return;
        }

        var section = FindSection(sectionId);
        if (section is null)
        {
            return;
        }

        section.RemoveMapping(mappingId);
        RefreshState();
    }

    /// <summary>
    /// Both pickers are closed even when the same group is picked again; only an actual change
    /// clears anything. Unlike the mapping edits, this method has no busy check.
    /// </summary>
    public void SelectRevitElementGroup(Guid sectionId, ParameterSyncRevitElementGroup? revitGroup)
    {
        var section = FindSection(sectionId);
        if (section is null)
        {
            return;
        }

        section.IsRevitGroupPickerOpen = false;
        section.IsPrimaryPickerOpen = false;
        if (section.SelectedRevitGroup == revitGroup)
        {
            return;
        }

        // Choosing a new group replaces the whole scope; the parameter picks go with it.
        section.SelectedRevitGroup = revitGroup;
        // A null group clears the catalog; any other group gets its catalog from the per-group
        // cache.
        section.Catalog = revitGroup is null ? null : GetScopeCatalog(revitGroup.Value);
        section.Scope = null;
        section.Coverage = [];
        ClearParameterSelections(section);
        ResetExecutionState(section);
        RefreshState();
    }

    /// <summary>
    /// Marking a primary includes its entire sub-tree; unmarking removes that primary whole.
    /// </summary>
    public void ToggleScopePrimary(Guid sectionId, string primaryKey)
    {
        // Does nothing unless the section has both a group and a catalog, and a primary with no
        // secondaries is ignored.
        if (FindSection(sectionId) is not { SelectedRevitGroup: { } group, Catalog: { } catalog } section)
        {
            return;
        }

        var secondaries = catalog.SecondariesOf(primaryKey);
        if (secondaries.Count == 0)
        {
            return;
        }

        // The primary counts as covered when the current scope is this primary and includes every
        // one of its secondaries; a covered primary is cleared, and anything else becomes "All".
        // For example, with secondaries x and y, a scope of just x becomes All, while a scope of x
        // and y is cleared.
        var covered = section.Scope is { } scope
                      && string.Equals(scope.PrimaryKey, primaryKey, StringComparison.Ordinal)
                      && secondaries.All(option => scope.Includes(option.Key));
        ApplyScope(section,
            covered ? null : new ParameterSyncScopeSelection(group, primaryKey, new ParameterSyncSecondaryScope.All()));
    }

    /// <summary>
    /// A secondary key the catalog does not list under this primary is ignored.
    /// </summary>
    public void ToggleScopeSecondary(Guid sectionId, string primaryKey, string secondaryKey)
    {
        if (FindSection(sectionId) is not { SelectedRevitGroup: { } group, Catalog: { } catalog } section)
        {
            return;
        }

        var secondaries = catalog.SecondariesOf(primaryKey);
        if (secondaries.All(option => !string.Equals(option.Key, secondaryKey, StringComparison.Ordinal)))
        {
            return;
        }

        var current = section.Scope;
        // A scope holds one primary at a time, so picking a secondary under a different primary
        // replaces the whole scope with just that secondary.
        if (current is null || !string.Equals(current.PrimaryKey, primaryKey, StringComparison.Ordinal))
        {
            ApplyScope(section, new ParameterSyncScopeSelection(
                group,
                primaryKey,
                new ParameterSyncSecondaryScope.Chosen([secondaryKey])));
            return;
        }

        // A coarse "All" primary is first expanded to its sub-entries, then this sub-entry is toggled.
        var keys = current.Secondary is ParameterSyncSecondaryScope.Chosen chosen
            ? new HashSet<string>(chosen.Keys, StringComparer.Ordinal)
            : new HashSet<string>(secondaries.Select(option => option.Key), StringComparer.Ordinal);
        // Remove returns false when the key was not present, so this toggles the key in or out.
        // For example, All over x, y and z with y toggled gives Chosen x and z.
        if (!keys.Remove(secondaryKey))
        {
            keys.Add(secondaryKey);
        }

        // When no key left matches a listed secondary, the scope is cleared. For example, Chosen x
        // with x toggled leaves no keys, so Scope becomes null.
        ApplyScope(section, secondaries.Any(option => keys.Contains(option.Key))
            ? current with { Secondary = new ParameterSyncSecondaryScope.Chosen(keys.ToArray()) }
            : null);
    }

    /// <summary>
    /// The picker always closes; the scope is reset only when one is set, so an empty section's
    /// readout is left untouched.
    /// </summary>
    public void ClearScope(Guid sectionId)
    {
        if (FindSection(sectionId) is not { } section)
        {
            return;
        }

        section.IsPrimaryPickerOpen = false;
        if (section.Scope is not null)
        {
            ApplyScope(section, null);
        }
    }

    /// <summary>
    /// Coverage is read again (from the cache where possible) so the parameter pickers match the
    /// new scope, and the old results are cleared because they no longer apply.
    /// </summary>
    private void ApplyScope(ParameterSyncSectionRowViewModel section, ParameterSyncScopeSelection? scope)
    {
        section.Scope = scope;
        section.Coverage = GetCoverage(section);
        ResetExecutionState(section);
        RefreshState();
    }

    /// <summary>
    /// Null is allowed and clears the source pick. A non-null pick is silently ignored when it is
    /// refused.
    /// </summary>
    public void SelectSourceParameter(Guid sectionId, Guid mappingId, ParameterSyncParameterIdentity? parameterIdentity)
    {
        var section = FindSection(sectionId);
        if (section is null)
        {
            return;
        }

        var mapping = section.FindMapping(mappingId);
        if (mapping is null)
        {
            return;
        }

        // A parameter already used as a target in this section, or unavailable as a source, is refused.
        if (parameterIdentity is not null
            && (section.HasTargetParameter(parameterIdentity) || section.DescribeUnavailableSource(parameterIdentity) is not null))
        {
            return;
        }

        mapping.SelectedSourceParameter = parameterIdentity;
        mapping.IsSourceParameterPickerOpen = false;
        ResetExecutionState(section);
        RefreshState();
    }

    /// <summary>
    /// Refuses source-only kinds, a parameter already used as this section's source, a target
    /// already held by another mapping (the check is given this mapping's id), or one the section
    /// reports as unavailable. Null clears the pick.
    /// </summary>
    public void SelectTargetParameter(Guid sectionId, Guid mappingId, ParameterSyncParameterIdentity? parameterIdentity)
    {
        var section = FindSection(sectionId);
        if (section is null)
        {
            return;
        }

        var mapping = section.FindMapping(mappingId);
        if (mapping is null)
        {
            return;
        }

        // A source-only role names a value with nothing to write into.
        if (parameterIdentity is not null
            && (ParameterSyncParameterOption.IsSourceOnlyKind(parameterIdentity.Kind)
                || section.HasSourceParameter(parameterIdentity)
                || section.HasTargetParameter(parameterIdentity, mapping.MappingId)
                || section.DescribeUnavailableTarget(parameterIdentity) is not null))
        {
            return;
        }

        mapping.SelectedTargetParameter = parameterIdentity;
        mapping.IsTargetParameterPickerOpen = false;
        ResetExecutionState(section);
        RefreshState();
    }

    /// <summary>
    /// Runs Change for one section after the same busy and validation gates as Change-all.
    /// Telemetry is recorded before the run starts.
    /// </summary>
    public async Task ChangeSectionAsync(Guid sectionId)
    {
        if (IsAnySectionBusy)
        {
            return;
        }

        var section = FindSection(sectionId);
        if (section is null || TryReportScopeIssue(new[] { section }))
        {
            return;
        }

        RecordUsedFireAndForget("change");
        await RunChangeSectionCoreAsync(section).ConfigureAwait(true);
    }

    /// <summary>
    /// Saved sections whose scope cannot be read are skipped. Each kept row gets fresh ids, and its
    /// catalog and coverage come from the caches.
    /// </summary>
    private void LoadSavedSections(ParameterSyncToolSettings savedSettings)
    {
        foreach (var sectionSetting in savedSettings.Sections)
        {
            if (ParameterSyncSettingsMigration.ReadScope(sectionSetting) is not { } scope)
            {
                continue;
            }

            var section = new ParameterSyncSectionRowViewModel
            {
                SectionId = Guid.NewGuid(),
                AvailableRevitGroups = _availableGroups,
                SelectedRevitGroup = scope.RevitGroup,
                Catalog = GetScopeCatalog(scope.RevitGroup),
                Scope = scope
            };
            // Coverage is set before the mappings are added, because FindCoverage below looks up
            // saved parameters in it.
            section.Coverage = GetCoverage(section);

            foreach (var mappingSetting in sectionSetting.ParameterMappings ?? [])
            {
                if (mappingSetting.SourceParameter is null || mappingSetting.TargetParameter is null)
                {
                    continue;
                }

                if (ParameterSyncParameterOption.IsSourceOnlyKind(mappingSetting.TargetParameter.Kind)
                    || ParameterSyncConnectorIdentities.IsRetired(mappingSetting.SourceParameter))
                {
                    // These pairs have no current meaning, so they are left out rather than restored into a broken state.
                    continue;
                }

                // Prefer the current catalog's descriptor so saved settings keep matching the live Parameter.
                var sourceIdentity = section.FindCoverage(mappingSetting.SourceParameter.StableKey)?.Option.Identity
                                     ?? mappingSetting.SourceParameter;
                var targetIdentity = section.FindCoverage(mappingSetting.TargetParameter.StableKey)?.Option.Identity
                                     ?? mappingSetting.TargetParameter;

                section.AddMapping(sourceIdentity, targetIdentity);
            }

            // A row whose saved pairs were all dropped is disposed and left out of the list.
            if (section.ParameterMappings.Count == 0)
            {
                section.Dispose();
                continue;
            }

            Sections.Add(section);
        }
    }

    /// <summary>
    /// A new row has no group, catalog or scope, only one blank mapping, so the user starts by
    /// picking a group.
    /// </summary>
    private void AddSection()
    {
        if (IsAnySectionBusy)
        {
            return;
        }

        var section = new ParameterSyncSectionRowViewModel
        {
            SectionId = Guid.NewGuid(),
            AvailableRevitGroups = _availableGroups
        };
        section.AddMapping(null, null);

        Sections.Add(section);
        RefreshState();
    }

    /// <summary>
    /// Validation covers all sections before any runs, so one in-view issue anywhere stops the
    /// whole pass.
    /// </summary>
    private async Task RunVerifyAsync()
    {
        if (!CanVerify || TryReportScopeIssue(Sections))
        {
            return;
        }

        RecordUsedFireAndForget("verify");
        // Setting the flag and refreshing publishes the running state in State before the first
        // section starts.
        _isRunningTopToBottomOperation = true;
        RefreshState();
        try
        {
            // Verify every section top to bottom, stopping at the first failure.
            foreach (var section in Sections)
            {
                // False means the runner failed and its error was already shown; later sections
                // are not run. An exception passes through the finally and up to FireAndForget.
                if (!await RunVerifySectionCoreAsync(section).ConfigureAwait(true))
                {
                    return;
                }
            }
        }
        finally
        {
            _isRunningTopToBottomOperation = false;
            RefreshState();
        }
    }

    /// <summary>
    /// Uses the same CanVerify gate as Verify-all, then validates only this section.
    /// </summary>
    public async Task VerifySectionAsync(Guid sectionId)
    {
        if (!CanVerify)
        {
            return;
        }

        var section = FindSection(sectionId);
        if (section is null || TryReportScopeIssue(new[] { section }))
        {
            return;
        }

        RecordUsedFireAndForget("verify");
        await RunVerifySectionCoreAsync(section).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns true for a section outside the view, so a top-to-bottom pass carries on past it;
    /// false only on a failed outcome.
    /// </summary>
    private async Task<bool> RunVerifySectionCoreAsync(ParameterSyncSectionRowViewModel section)
    {
        if (section.IsNotInView)
        {
            ApplyNotInView(section);
            RefreshState();
            return true;
        }

        // Captured before the busy readout replaces it, so a failure can put back exactly what was
        // shown before.
        var previousExecutionState = section.CaptureExecutionState();
        SetSectionBusy(section, VerifyingMessage);
        RefreshState();

        ParameterSyncVerifyOutcome outcome;
        // Yields once so the busy readout can render before the synchronous runner call;
        // ConfigureAwait(true) resumes on the UI context that owns these rows.
        await ParameterSyncSearchHelper.YieldToRenderAsync().ConfigureAwait(true);
        try
        {
            // The runner gets a snapshot of the section, including any mappings that still have
            // null halves.
            outcome = _sectionRunner.Verify(BuildDefinition(section));
        }
        catch
        {
            // On an exception the earlier readout and the idle state are restored and published
            // before rethrowing, so the row is not left stuck busy.
            section.RestoreExecutionState(previousExecutionState);
            SetSectionNotBusy(section);
            RefreshState();
            throw;
        }

        SetSectionNotBusy(section);
        // A failed outcome, or a success with no result, brings back the earlier readout; an error
        // dialog appears only when the outcome carries an error.
        if (!outcome.IsSuccess || outcome.Result is null)
        {
            section.RestoreExecutionState(previousExecutionState);
            RefreshState();
            if (outcome.Error is not null)
            {
                _feedbackService.ShowError(outcome.Error.Title, outcome.Error.Message);
            }
            return false;
        }

        ApplyVerifyResult(section, outcome.Result);
        RefreshState();
        return true;
    }

    /// <summary>
    /// Works like RunVerifyAsync but runs Change. When one section fails, sections above it keep
    /// their new readout and sections below it are not run.
    /// </summary>
    private async Task RunChangeAllAsync()
    {
        if (!CanChangeAll || TryReportScopeIssue(Sections))
        {
            return;
        }

        RecordUsedFireAndForget("change");
        _isRunningTopToBottomOperation = true;
        RefreshState();
        try
        {
            foreach (var section in Sections)
            {
                if (!await RunChangeSectionCoreAsync(section).ConfigureAwait(true))
                {
                    return;
                }
            }
        }
        finally
        {
            _isRunningTopToBottomOperation = false;
            RefreshState();
        }
    }

    /// <summary>
    /// Same sequence as RunVerifySectionCoreAsync, but it calls the runner's Change and applies a
    /// change result.
    /// </summary>
    private async Task<bool> RunChangeSectionCoreAsync(ParameterSyncSectionRowViewModel section)
    {
        if (section.IsNotInView)
        {
            ApplyNotInView(section);
            RefreshState();
            return true;
        }

        var previousExecutionState = section.CaptureExecutionState();
        SetSectionBusy(section, ChangingMessage);
        RefreshState();

        ParameterSyncChangeOutcome outcome;
        await ParameterSyncSearchHelper.YieldToRenderAsync().ConfigureAwait(true);
        try
        {
            outcome = _sectionRunner.Change(BuildDefinition(section));
        }
        catch
        {
            section.RestoreExecutionState(previousExecutionState);
            SetSectionNotBusy(section);
            RefreshState();
            throw;
        }

        SetSectionNotBusy(section);
        if (!outcome.IsSuccess || outcome.Result is null)
        {
            section.RestoreExecutionState(previousExecutionState);
            RefreshState();
            if (outcome.Error is not null)
            {
                _feedbackService.ShowError(outcome.Error.Title, outcome.Error.Message);
            }
            return false;
        }

        ApplyChangeResult(section, outcome.Result);
        RefreshState();
        return true;
    }

    /// <summary>
    /// Results are matched to mappings by MappingId. For example, 3 unmatched gives "3 elements
    /// found unmatched." and enables Change, and 0 gives the all-matching message. The section
    /// shows Info when any mapping still has Change enabled, otherwise Success.
    /// </summary>
    private void ApplyVerifyResult(
        ParameterSyncSectionRowViewModel section,
        ParameterSyncVerifyResult result)
    {
        foreach (var mapping in section.ParameterMappings)
        {
            var mappingResult = result.MappingResults.FirstOrDefault(r => r.MappingId == mapping.MappingId);
            if (mappingResult is null)
            {
                mapping.MessageLine = InitialMessage;
                mapping.IsChangeEnabled = false;
                continue;
            }

            if (mappingResult.UnmatchedElementCount == 0)
            {
                mapping.MessageLine = "All elements have matching parameters.";
                mapping.IsChangeEnabled = false;
                continue;
            }

            mapping.MessageLine = $"{mappingResult.UnmatchedElementCount} elements found unmatched.";
            mapping.IsChangeEnabled = true;
        }

        section.IndicatorState = section.ParameterMappings.Any(m => m.IsChangeEnabled)
            ? ParameterSyncSectionIndicatorState.Info
            : ParameterSyncSectionIndicatorState.Success;
    }

    /// <summary>
    /// For example, 5 changed with 2 still unmatched reads "5 elements changed. 2 elements still
    /// unmatched." and keeps Change enabled for that mapping.
    /// </summary>
    private void ApplyChangeResult(
        ParameterSyncSectionRowViewModel section,
        ParameterSyncChangeResult result)
    {
        foreach (var mapping in section.ParameterMappings)
        {
            var mappingResult = result.MappingResults.FirstOrDefault(r => r.MappingId == mapping.MappingId);
            if (mappingResult is null)
            {
                mapping.MessageLine = InitialMessage;
                mapping.IsChangeEnabled = false;
                continue;
            }

            if (mappingResult.UnmatchedElementCount == 0)
            {
                mapping.MessageLine = $"{mappingResult.ChangedElementCount} elements changed. All elements have matching parameters.";
                mapping.IsChangeEnabled = false;
                continue;
            }

            mapping.MessageLine = $"{mappingResult.ChangedElementCount} elements changed. {mappingResult.UnmatchedElementCount} elements still unmatched.";
            mapping.IsChangeEnabled = true;
        }

        section.IndicatorState = section.ParameterMappings.Any(m => m.IsChangeEnabled)
            ? ParameterSyncSectionIndicatorState.Info
            : ParameterSyncSectionIndicatorState.Success;
    }

    /// <summary>
    /// Called after every edit to picks or scope, so results from an earlier run never stay next to
    /// changed inputs.
    /// </summary>
    private void ResetExecutionState(ParameterSyncSectionRowViewModel section)
    {
        section.IndicatorState = ParameterSyncSectionIndicatorState.None;

        foreach (var mapping in section.ParameterMappings)
        {
            mapping.MessageLine = InitialMessage;
            mapping.IsChangeEnabled = false;
        }
    }

    /// <summary>
    /// A group change invalidates every pick made against the old group, so all picks are cleared.
    /// </summary>
    private static void ClearParameterSelections(ParameterSyncSectionRowViewModel section)
    {
        foreach (var mapping in section.ParameterMappings)
        {
            mapping.SelectedSourceParameter = null;
            mapping.SelectedTargetParameter = null;
            mapping.IsSourceParameterPickerOpen = false;
            mapping.IsTargetParameterPickerOpen = false;
        }
    }

    /// <summary>
    /// Change is turned off for every mapping while the section runs, and the Clock indicator
    /// replaces whatever was shown.
    /// </summary>
    private void SetSectionBusy(ParameterSyncSectionRowViewModel section, string message)
    {
        section.IndicatorState = ParameterSyncSectionIndicatorState.Clock;
        foreach (var mapping in section.ParameterMappings)
        {
            mapping.IsBusy = true;
            mapping.IsChangeEnabled = false;
            mapping.MessageLine = message;
        }
    }

    /// <summary>
    /// Only the busy flags are cleared here; the caller either restores the captured readout or
    /// applies the result.
    /// </summary>
    private void SetSectionNotBusy(ParameterSyncSectionRowViewModel section)
    {
        foreach (var mapping in section.ParameterMappings)
        {
            mapping.IsBusy = false;
        }
    }

    /// <summary>
    /// Each group's catalog is read at most once per dialog, since the cache is only emptied by
    /// Dispose.
    /// </summary>
    private ParameterSyncScopeCatalog GetScopeCatalog(ParameterSyncRevitElementGroup group)
    {
        if (_scopeCatalogCache.TryGetValue(group, out var cachedCatalog))
        {
            return cachedCatalog;
        }

        var catalog = _catalogService.ReadScopeCatalog(group);
        _scopeCatalogCache[group] = catalog;
        return catalog;
    }

    /// <summary>
    /// The parameters one scope can use, read once and cached by the scope's cache key. Empty while the
    /// section has no scope or is out of the active view.
    /// </summary>
    private IReadOnlyList<ParameterSyncParameterCoverage> GetCoverage(ParameterSyncSectionRowViewModel section)
    {
        // The empty result for a missing scope or an out-of-view section is not cached, so
        // coverage is read once the section comes back into view.
        if (section.Scope is not { } scope || !section.IsInView)
        {
            return [];
        }

        if (_coverageCache.TryGetValue(scope.CacheKey, out var cached))
        {
            return cached;
        }

        var coverage = _catalogService.ReadParameterOptions(scope);
        _coverageCache[scope.CacheKey] = coverage;
        return coverage;
    }

    /// <summary>
    /// Recomputes which Sections may touch which targets and whether a Section duplicates an earlier one.
    ///
    /// A target is claimed by the topmost Section that selects it; every Section below it is restricted to
    /// the rest of the list.
    /// </summary>
    private void RefreshScopeValidation()
    {
        // Each section's claim carries its 1-based number, its in-view members, and the stable
        // keys of its non-null targets.
        var claims = Sections.Select((section, index) => new ParameterSyncSectionClaim(
            section.SectionId,
            index + 1,
            section.InViewMembers,
            section.ParameterMappings.Select(mapping => mapping.SelectedTargetParameter?.StableKey).OfType<string>().ToArray())).ToArray();

        for (var index = 0; index < Sections.Count; index++)
        {
            var section = Sections[index];
            // Numbers are reassigned on every pass, so removing or inserting a row renumbers
            // everything below it.
            section.SectionNumber = index + 1;

            // Only sections above this one can claim its targets.
            var earlier = claims.Take(index).ToArray();
            var targetClaims = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var stableKey in earlier.SelectMany(claim => claim.TargetStableKeys).Distinct(StringComparer.Ordinal))
            {
                // Whether an earlier section owns a key depends on this section's own members. For
                // example, if sections 1 and 3 both target key K and section 1 is found as the
                // owner, section 3 records K as claimed by 1.
                var owner = ParameterSyncTargetClaims.FindClaimingSection(claims[index].Members, stableKey, earlier);
                if (owner is not null)
                {
                    targetClaims[stableKey] = owner.SectionNumber;
                }
            }
            section.TargetClaims = targetClaims;
            // Points to the first earlier section with the same selection key; a section without a
            // key is never marked as a duplicate.
            section.DuplicateOfSectionNumber = section.SelectionKey is { } selectionKey
                ? Sections.Take(index).FirstOrDefault(other => other.SelectionKey == selectionKey)?.SectionNumber
                : null;

            foreach (var mapping in section.ParameterMappings)
            {
                // Issues are worked out after claims and duplicate numbers are set, since they
                // depend on both.
                mapping.Issue = section.DescribeMappingIssue(mapping);
            }
        }
    }

    /// <summary>
    /// The shared first gate of Verify and Change: nothing runs while any in-view Section has a mapping
    /// issue. A Section out of the active view is skipped.
    /// </summary>
    private bool TryReportScopeIssue(IEnumerable<ParameterSyncSectionRowViewModel> sections)
    {
        // Validation is run again here, so the check never reads stale issues.
        RefreshScopeValidation();
        foreach (var section in sections)
        {
            if (!section.IsInView)
            {
                continue;
            }

            // Sections are checked in the order given, and only the first offending mapping of the
            // first offending section is reported.
            var offending = section.ParameterMappings.FirstOrDefault(candidate => candidate.HasIssue);
            if (offending is not null)
            {
                _feedbackService.ShowError($"Fix Section {section.SectionNumber} first", offending.Issue);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Static and used instead of running, so neither Verify nor Change reaches the runner for this
    /// section.
    /// </summary>
    private static void ApplyNotInView(ParameterSyncSectionRowViewModel section)
    {
        section.IndicatorState = ParameterSyncSectionIndicatorState.None;
        // The picks are kept for the day the category returns to view; only the readout above them changes.
        foreach (var mapping in section.ParameterMappings)
        {
            mapping.MessageLine = NotInViewMessage;
            mapping.IsChangeEnabled = false;
        }
    }

    /// <summary>
    /// Mappings keep their ids so results can be matched back to them in ApplyVerifyResult and
    /// ApplyChangeResult.
    /// </summary>
    private ParameterSyncSectionDefinition BuildDefinition(ParameterSyncSectionRowViewModel section)
    {
        var mappings = section.ParameterMappings
            .Select(mapping => new ParameterSyncParameterMapping(
                mapping.MappingId,
                mapping.SelectedSourceParameter,
                mapping.SelectedTargetParameter))
            .ToArray();
        return new ParameterSyncSectionDefinition(
            section.SectionId,
            section.SelectedRevitGroup,
            section.Scope,
            mappings);
    }

    /// <summary>
    /// Each row is flattened into its own state record, and the dialog-wide flags are sampled at
    /// the same moment.
    /// </summary>
    private ParameterSyncDialogState BuildState()
    {
        var sections = Sections.Select(section => section.ToState()).ToArray();
        return new ParameterSyncDialogState(
            sections,
            _isRunningTopToBottomOperation,
            IsAnySectionBusy,
            CanAddSection,
            CanVerify,
            CanChangeAll);
    }

    private ParameterSyncSectionRowViewModel? FindSection(Guid sectionId)
    {
        return Sections.FirstOrDefault(section => section.SectionId == sectionId);
    }

    /// <summary>
    /// Validation runs first so the snapshot carries current section numbers, claims and issues.
    /// The commands' CanExecute is then re-raised, because none of these flags notify on their own.
    /// </summary>
    private void RefreshState()
    {
        RefreshScopeValidation();
        State = BuildState();
        OnPropertyChanged(nameof(State));
        OnPropertyChanged(nameof(IsAnySectionBusy));
        OnPropertyChanged(nameof(CanAddSection));
        OnPropertyChanged(nameof(CanMutateSections));
        OnPropertyChanged(nameof(CanVerify));
        OnPropertyChanged(nameof(CanChangeAll));
        _addSectionCommand.RaiseCanExecuteChanged();
        _cancelCommand.RaiseCanExecuteChanged();
        _verifyCommand.RaiseCanExecuteChanged();
        _changeAllCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Telemetry is skipped when there is no open document or active view, and any exception it
    /// raises is swallowed so Verify and Change still go ahead.
    /// </summary>
    private void RecordUsedFireAndForget(string operation)
    {
        try
        {
            var context = _contextAccessor.GetRequiredContext();
            if (context.Document is not { } document || context.UiDocument?.ActiveView is not { } view)
            {
                return;
            }

            _telemetryReporter.RecordUsed(
                context.UiApplication,
                document,
                view,
                new ParameterSyncUsedTelemetryData(operation, Sections.Count));
        }
        catch
        {
            // Telemetry is best-effort and never blocks the user's work.
        }
    }
}
