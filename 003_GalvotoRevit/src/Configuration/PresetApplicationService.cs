/*
 * Switches the active tag-mapping configuration to a preset from the preset library and records
 * which preset a project uses. ActivatePreset runs a fixed pipeline. It resolves the id in the
 * library, then loads, normalizes and validates the preset against the current project, then
 * applies the issue policy. Finally it commits: it backs up and atomically replaces the active
 * file under an activation journal and reloads the config service. Each stage returns a nullable
 * outcome, and a non-null one ends the pipeline early. ReadProjectPresetState and
 * AssignActivePreset share the assignment repository with the step that runs after a successful
 * commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.UI.ConfigEditor.Validation;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.Configuration
{
    public sealed class PresetApplicationService : IPresetApplicationService
    {
        private readonly IConfigService _configService;
        private readonly ITagMappingPresetRepository _presetRepository;
        private readonly ITagMappingLocator _tagMappingLocator;
        private readonly IRevitTagMappingPathService _pathService;
        private readonly ITagMappingConfigurationFileStore _configFileStore;
        private readonly ProjectFactsReader _projectFactsReader;
        private readonly IProjectPresetAssignmentRepository _assignmentRepository;
        private readonly IProjectElementTypeReader _projectElementTypeReader;
        /// <summary>
        /// The journal brackets each commit: Begin runs before any file is touched, Commit runs
        /// only after the reload is accepted, and Rollback runs in Undo.
        /// </summary>
        private readonly PresetActivationJournal _activationJournal;

        public PresetApplicationService(
            IConfigService configService,
            ITagMappingPresetRepository presetRepository,
            ITagMappingLocator tagMappingLocator,
            IRevitTagMappingPathService pathService,
            ITagMappingConfigurationFileStore configFileStore,
            ProjectFactsReader projectFactsReader,
            IProjectPresetAssignmentRepository assignmentRepository,
            IProjectElementTypeReader projectElementTypeReader,
            PresetActivationJournal activationJournal)
        {
            // Every dependency is required, so a missing one fails at construction rather than
            // partway through an activation.
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _presetRepository = presetRepository ?? throw new ArgumentNullException(nameof(presetRepository));
            _tagMappingLocator = tagMappingLocator ?? throw new ArgumentNullException(nameof(tagMappingLocator));
            _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
            _configFileStore = configFileStore ?? throw new ArgumentNullException(nameof(configFileStore));
            _projectFactsReader = projectFactsReader ?? throw new ArgumentNullException(nameof(projectFactsReader));
            _assignmentRepository = assignmentRepository ?? throw new ArgumentNullException(nameof(assignmentRepository));
            _projectElementTypeReader = projectElementTypeReader ?? throw new ArgumentNullException(nameof(projectElementTypeReader));
            _activationJournal = activationJournal ?? throw new ArgumentNullException(nameof(activationJournal));
        }

        public PresetActivationOutcome ActivatePreset(PresetApplicationRequest request)
        {
            Guard.ThrowIfNull(request, nameof(request));
            Guard.ThrowIfNullOrWhiteSpace(request.PresetId, nameof(request.PresetId));
            // The trimmed id is compared case-insensitively later, so " Alpha " finds a preset
            // whose id is "alpha".
            var requestedPresetId = request.PresetId.Trim();

            // Summary is set only when ResolvePreset returns null, which is why the later
            // null-forgiving uses of summary hold.
            var resolved = ResolvePreset(requestedPresetId, out var summary);
            if (resolved is not null)
            {
                return resolved;
            }

            // A null return means candidateConfig and issues were both assigned non-null values.
            var prepared = PrepareCandidate(summary!, out var candidateConfig, out var issues);
            if (prepared is not null)
            {
                return prepared;
            }

            // A policy rejection yields NotApplied carrying the validation issues and a null
            // failure, unlike file problems, which carry a ConfigurationFileFailure.
            if (!ShouldApply(request.ProjectIssuePolicy, issues!))
            {
                return new PresetActivationOutcome.NotApplied(summary!.Id, summary.Name, issues!, null);
            }

            // Commit returns null only after the new file has been written, reloaded and committed
            // in the journal.
            var committed = Commit(summary!, candidateConfig!);
            if (committed is not null)
            {
                return committed;
            }

            // The preset is already active past this point: a failed assignment record must not
            // read as a failed switch. Report it as a warning on an Applied outcome instead.
            var assignmentSaved = false;
            // The added warning below is marked non-blocking (false), so the Applied outcome still
            // lists only the original blocking state.
            var issuesForOutcome = issues!;
            try
            {
                // False here means either that no assignment context was given or that the save
                // threw one of the caught types. Other exception types propagate even though the
                // preset is already active.
                assignmentSaved = TrySaveAssignment(request.AssignmentContext, summary!);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                Logger.Warn($"Preset '{summary!.Id}' is active but its project assignment was not saved: {ex}");
                issuesForOutcome = issues!.Append(new PresetProjectIssue(
                    "Project assignment not saved",
                    $"Preset '{summary.Name}' is in use, but Galvoto could not remember it for this project. Apply it again from this project to retry.",
                    false,
                    null)).ToArray();
            }

            return new PresetActivationOutcome.Applied(summary!.Id, summary.Name, issuesForOutcome, assignmentSaved);
        }

        private PresetActivationOutcome? ResolvePreset(string presetId, out TagMappingPresetSummary? summary)
        {
            summary = null;
            // The private constructor of PresetLibraryReadResult limits it to Listed and
            // Unavailable, so any result that is not Unavailable can be cast to Listed.
            var libraryResult = _presetRepository.ReadLibrary();
            if (libraryResult is PresetLibraryReadResult.Unavailable unavailable)
            {
                // No summary exists yet, so the requested id stands in as the display name too.
                return NotAppliedBecause(presetId, presetId, unavailable.Failure);
            }
            var entries = ((PresetLibraryReadResult.Listed)libraryResult).Entries;

            // Readable entries are checked first. An unreadable entry with the same id reports its
            // own load failure, and no match at all reports Missing.
            var found = entries.OfType<PresetLibraryEntry.Readable>()
                .FirstOrDefault(e => string.Equals(e.Preset.Id, presetId, StringComparison.OrdinalIgnoreCase));
            if (found is not null)
            {
                summary = found.Preset;
                return null;
            }

            var unreadable = entries.OfType<PresetLibraryEntry.Unreadable>()
                .FirstOrDefault(e => string.Equals(e.PresetId, presetId, StringComparison.OrdinalIgnoreCase));
            if (unreadable is not null)
            {
                return NotAppliedBecause(presetId, presetId, unreadable.Failure);
            }

            return NotAppliedBecause(
                presetId,
                presetId,
                new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.Missing,
                    presetId,
                    $"Preset '{presetId}' was not found.",
                    "Refresh the preset list and choose a preset that is listed."));
        }

        private PresetActivationOutcome? PrepareCandidate(
            TagMappingPresetSummary summary,
            out TagMappingConfiguration? candidate,
            out IReadOnlyList<PresetProjectIssue>? issues)
        {
            candidate = null;
            issues = Array.Empty<PresetProjectIssue>();

            try
            {
                // A null preset configuration is raised as InvalidOperationException so the catch
                // below reports it as InvalidContent.
                var presetConfig = _presetRepository.LoadPresetConfig(summary.Id)
                    ?? throw new InvalidOperationException("Preset configuration is empty.");
                // Legacy rows are expanded using the project's element types before scope
                // normalization, so normalization sees the expanded rows.
                presetConfig = FabricationConfigMigration.ExpandLegacyRows(presetConfig, _projectElementTypeReader);
                presetConfig = ConfigEditorMappingScope.Normalize(presetConfig, summary.Domain)
                    ?? throw new InvalidOperationException("Preset configuration is empty after editor-scope normalization.");

                // Issues are collected before the Prepare check, so they are returned even when
                // the function goes on to report Unavailable.
                issues = ValidateAgainstCurrentProject(presetConfig, summary.Domain);

                // The Prepare result is only inspected for Unavailable. The stored candidate is
                // the normalized presetConfig, not anything Prepare produced.
                var prepared = MappingConfigLoader.Prepare(presetConfig, summary.FilePath);
                if (prepared is TagMappingLoadResult.Unavailable unavailable)
                {
                    return NotAppliedBecause(summary.Id, summary.Name, unavailable.Failure);
                }

                candidate = presetConfig;
                return null;
            }
            catch (ConfigurationFileException ex)
            {
                // Failures that already carry structured details pass through unchanged.
                return NotAppliedBecause(summary.Id, summary.Name, ex.Failure);
            }
            catch (InvalidOperationException ex)
            {
                // Any other InvalidOperationException, including the two empty-configuration cases
                // above, becomes InvalidContent pointing at the preset file.
                Logger.Error($"Preparing preset '{summary.Id}' failed: {ex}");
                return NotAppliedBecause(summary.Id, summary.Name, new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.InvalidContent,
                    summary.FilePath,
                    $"Preset '{summary.Name}' could not be prepared. {ex.Message}",
                    "Open the preset in Configure Auto-Tag to repair it, or choose another preset."));
            }
        }

        private PresetActivationOutcome? Commit(TagMappingPresetSummary summary, TagMappingConfiguration candidate)
        {
            // The path starts empty so the failure below has a value if resolving the path throws.
            string activeConfigPath = string.Empty;
            try
            {
                // A path from the locator wins. The active user config path is used only when the
                // locator returns null.
                activeConfigPath = _tagMappingLocator.ResolveMappingFilePath() ?? _pathService.ActiveUserConfigPath;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                Logger.Error($"Preparing to replace the active configuration failed: {ex}");
                return NotAppliedBecause(
                    summary.Id,
                    summary.Name,
                    new ConfigurationFileFailure(
                        ConfigurationFileFailureKind.NotWritable,
                        activeConfigPath,
                        $"Preset '{summary.Name}' was not applied because the active configuration could not be backed up or created.",
                        "Nothing was changed. Make sure the Galvoto folder is writable, then try again."));
            }

            // A Begin failure returns before any backup or write, so Undo is not run for it.
            var beginFailure = _activationJournal.Begin(activeConfigPath, summary.Id);
            if (beginFailure is not null)
            {
                return NotAppliedBecause(summary.Id, summary.Name, beginFailure);
            }

            try
            {
                // No backup is made when the active file does not exist yet; the write below then
                // creates it.
                if (File.Exists(activeConfigPath))
                {
                    _configFileStore.CreateBackup(activeConfigPath, _pathService.BackupDirectoryPath);
                }

                _configFileStore.WriteAtomic(activeConfigPath, candidate);
                // Recording the active preset sits inside the try, so a failure here or in the
                // reload also goes through Undo.
                _presetRepository.SetActivePreset(summary.Id);

                // Reload is the real acceptance test. A reported load failure is rethrown as
                // ConfigurationFileException so Undo can keep its failure details rather than wrap
                // them as NotWritable.
                var reloadResult = _configService.Reload();
                if (reloadResult.TagMappingFailure is { } reloadFailure)
                {
                    throw new ConfigurationFileException(reloadFailure, null);
                }

                // Journal commit happens only after the reload reported no tag-mapping failure.
                _activationJournal.Commit();
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error($"Activating preset '{summary.Id}' failed; restoring the previous configuration: {ex}");
                // Every exception after Begin, of any type, ends in Undo rather than escaping.
                return Undo(summary, activeConfigPath, ex);
            }
        }

        private PresetActivationOutcome Undo(TagMappingPresetSummary summary, string activeConfigPath, Exception cause)
        {
            // Rollback runs before the reload so the config service picks up the restored file. A
            // failing reload is only logged, since the rollback result decides the outcome.
            var rollbackFailure = _activationJournal.Rollback();

            try
            {
                _configService.Reload();
            }
            catch (Exception ex)
            {
                Logger.Error($"Reloading after restoring the previous configuration failed: {ex}");
            }

            if (rollbackFailure is not null)
            {
                // When rollback itself fails, the original cause appears only in the log and the
                // outcome asks for recovery instead.
                return new PresetActivationOutcome.RecoveryRequired(summary.Id, summary.Name, rollbackFailure);
            }

            // Unexpected exceptions become NotWritable with the raw message and a generic
            // file-lock hint.
            var failure = cause is ConfigurationFileException configurationException
                ? configurationException.Failure
                : new ConfigurationFileFailure(
                    ConfigurationFileFailureKind.NotWritable,
                    activeConfigPath,
                    cause.Message,
                    "Make sure the file is not read-only or locked by another program, then try again.");

            // The message and instruction are prefixed with preset context. With an empty
            // RecoveryInstruction, the instruction becomes "The previous configuration was
            // restored." because Trim drops the trailing space.
            return NotAppliedBecause(
                summary.Id,
                summary.Name,
                failure with
                {
                    Message = $"Preset '{summary.Name}' could not be applied. {failure.Message}",
                    RecoveryInstruction = $"The previous configuration was restored. {failure.RecoveryInstruction}".Trim()
                });
        }

        private IReadOnlyList<PresetProjectIssue> ValidateAgainstCurrentProject(TagMappingConfiguration presetConfig, TagMappingPresetDomain domain)
        {
            // Normalization is repeated here on the already normalized configuration, so a null
            // result throws the same way as in PrepareCandidate.
            var normalized = ConfigEditorMappingScope.Normalize(presetConfig, domain)
                ?? throw new InvalidOperationException("Preset configuration is empty after editor-scope normalization.");
            // Project facts are read only for the groups belonging to the preset's domain.
            var facts = _projectFactsReader.Read(ConfigEditorMappingScope.GroupsFor(domain));
            // Validator results pass through the editor issue adapter first, then become preset
            // issues whose blocking flag comes from severity.
            return ToIssues(ConfigEditorIssueAdapter.ToConfigEditorIssues(ConfigValidator.Validate(normalized, facts), domain));
        }

        public ProjectPresetState ReadProjectPresetState(ProjectPresetAssignmentContext project)
        {
            // Unlike ActivatePreset, this method throws when the library is unavailable instead of
            // returning an outcome.
            Guard.ThrowIfNull(project, nameof(project));
            var libraryResult = _presetRepository.ReadLibrary();
            if (libraryResult is PresetLibraryReadResult.Unavailable unavailable)
            {
                throw new ConfigurationFileException(unavailable.Failure, null);
            }
            var entries = ((PresetLibraryReadResult.Listed)libraryResult).Entries;

            var presets = entries
                .OfType<PresetLibraryEntry.Readable>()
                .Select(e => e.Preset)
                .ToList();
            // The key is trimmed the same way as in TrySaveAssignment, so saved and read keys
            // match.
            var assignment = _assignmentRepository.GetAssignment(new ProjectPresetKey(project.ProjectKey.Trim()));
            // The assigned name prefers the current library name and falls back to the name stored
            // with the assignment when the preset is not readable.
            var assignedPreset = assignment is null
                ? null
                : new ProjectPresetRef(assignment.PresetId,
                    FindPreset(presets, assignment.PresetId)?.Name ?? assignment.PresetName);
            // A null or blank active id, or one with no readable preset, leaves activePreset null.
            var activeSummary = FindPreset(presets, _presetRepository.GetActivePresetId());
            var activePreset = activeSummary is null ? null : new ProjectPresetRef(activeSummary.Id, activeSummary.Name);
            // Stale only when a real assignment points at a preset that is gone. A corrupt entry
            // keeps its id, so it must not read as proof the assigned preset vanished.
            var assignedPresetIsMissing = assignment is not null
                && !entries.Any(entry => string.Equals(EntryId(entry), assignment.PresetId, StringComparison.OrdinalIgnoreCase));
            return new ProjectPresetState(assignedPreset, activePreset, assignedPresetIsMissing);
        }

        /// <summary>
        /// The repository is queried through ListPresets here rather than ReadLibrary.
        /// </summary>
        public void AssignActivePreset(ProjectPresetAssignmentContext project)
        {
            Guard.ThrowIfNull(project, nameof(project));
            // This throws when no preset id is active or the active id is not in the list.
            var activeSummary = FindPreset(_presetRepository.ListPresets(), _presetRepository.GetActivePresetId())
                ?? throw new InvalidOperationException("No preset is active, so there is no preset to keep for this project.");
            // The returned flag is ignored; with a non-null project it is always true, and save
            // exceptions reach the caller.
            TrySaveAssignment(project, activeSummary);
        }

        /// <summary>
        /// Both readable and unreadable entries yield an id, which is what lets a corrupt entry
        /// count as present in the stale-assignment check.
        /// </summary>
        private static string EntryId(PresetLibraryEntry entry) => entry switch
        {
            PresetLibraryEntry.Readable readable => readable.Preset.Id,
            PresetLibraryEntry.Unreadable unreadable => unreadable.PresetId,
            // Unknown entry types must not be ignored: silently skipping one is the exact
            // failure shape this library reader exists to avoid.
            _ => throw new InvalidOperationException($"Unknown preset library entry {entry.GetType().Name}.")
        };

        /// <summary>
        /// Blank ids short-circuit to null. Otherwise the first case-insensitive id match is
        /// returned.
        /// </summary>
        private static TagMappingPresetSummary? FindPreset(IReadOnlyList<TagMappingPresetSummary> presets, string? presetId)
        {
            if (string.IsNullOrWhiteSpace(presetId))
            {
                return null;
            }

            return presets.FirstOrDefault(preset => string.Equals(preset.Id, presetId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Exceptions from SaveAssignment are not caught here. ActivatePreset catches some types,
        /// while AssignActivePreset lets all of them through.
        /// </summary>
        private bool TrySaveAssignment(ProjectPresetAssignmentContext? assignmentContext, TagMappingPresetSummary presetSummary)
        {
            if (assignmentContext is null)
            {
                return false;
            }

            // The timestamp is taken in UTC at save time.
            var assignment = new ProjectPresetAssignment(
                new ProjectPresetKey(assignmentContext.ProjectKey.Trim()),
                presetSummary.Id,
                presetSummary.Name,
                DateTime.UtcNow);
            _assignmentRepository.SaveAssignment(assignment);
            return true;
        }

        /// <summary>
        /// The whole failure becomes one blocking issue. For a missing preset, the text is the
        /// message plus a space plus "Refresh the preset list and choose a preset that is listed."
        /// </summary>
        private static PresetActivationOutcome.NotApplied NotAppliedBecause(
            string presetId,
            string presetName,
            ConfigurationFileFailure failure) =>
            new(
                presetId,
                presetName,
                new[]
                {
                    new PresetProjectIssue(
                        "Preset not applied",
                        string.IsNullOrWhiteSpace(failure.RecoveryInstruction)
                            ? failure.Message
                            : failure.Message + " " + failure.RecoveryInstruction,
                        true,
                        null)
                },
                failure);

        /// <summary>
        /// Unrecognized policy values apply the preset. Under FailOnBlockingIssues an empty issue
        /// list also applies, because All over no items is true.
        /// </summary>
        private static bool ShouldApply(PresetProjectIssuePolicy policy, IReadOnlyList<PresetProjectIssue> issues) =>
            policy switch
            {
                PresetProjectIssuePolicy.ApplyDespiteIssues => true,
                PresetProjectIssuePolicy.FailOnBlockingIssues => issues.All(issue => !issue.IsBlocking),
                _ => true
            };

        /// <summary>
        /// Blocking severity (Error is the same value) marks an issue as blocking; a warning is
        /// carried as non-blocking.
        /// </summary>
        private static IReadOnlyList<PresetProjectIssue> ToIssues(IReadOnlyList<ConfigEditorIssue> issues) =>
            issues.Select(issue =>
                new PresetProjectIssue(
                    issue.Title,
                    issue.Description,
                    issue.Severity == ConfigIssueSeverity.Blocking,
                    issue.Target)).ToArray();
    }

    /// <summary>
    /// Outcome of reading the preset library. An unreadable catalogue is distinct from a readable
    /// one that happens to contain no presets.
    /// </summary>
    public abstract record PresetLibraryReadResult
    {
        /// <summary>
        /// A private constructor means only the nested Listed and Unavailable records can derive
        /// from this type.
        /// </summary>
        private PresetLibraryReadResult()
        {
        }

        /// <summary>The entries of the preset library.</summary>
        public sealed record Listed(IReadOnlyList<PresetLibraryEntry> Entries) : PresetLibraryReadResult;

        /// <summary>The preset catalogue could not be read.</summary>
        public sealed record Unavailable(ConfigurationFileFailure Failure) : PresetLibraryReadResult;
    }
}
