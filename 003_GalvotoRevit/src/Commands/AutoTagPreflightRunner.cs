/*
 * Runs the checks that gate an auto-tag run, in a fixed order: sign-in, license, reconciling the
 * project's assigned preset, reloading configuration, the tag mapping and preset style, four
 * profile load errors, preset validation against the open document, view health checks, and tag
 * family repair. The first failing check ends the run with a Cancelled or RedirectToConfiguration
 * outcome. Which of the two depends on whether the user picks "Open Configure Auto-Tag" in the
 * shared fix prompt; sign-in, license and health-check failures cancel without that prompt.
 * Notices from the health check and family repair are gathered in one list and shown together. If
 * every check passes, the result is a Ready outcome that carries the loaded settings and the Revit
 * window handle.
 */
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Healthcheck;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Notifications;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.AutoTagStartDialog;
using Galvoto.Revit.UI.AutoTagStartDialog.Stages;
using Galvoto.Revit.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Keeps only the service provider and the requested profile, and resolves each service at the
    /// point it is used, so Run can be called again and reads current services each time.
    /// </summary>
    internal sealed class AutoTagPreflightRunner : IAutoTagPreflightRunner
    {
        private readonly IServiceProvider _services;
        /// <summary>
        /// The requested profile drives the preset-style decision and the notice caption, while
        /// names, trail keys and health checks go through PreflightProfile.
        /// </summary>
        private readonly AutoTagPipelineProfile _profile;

        /// <summary>
        /// Both arguments are required; a null throws ArgumentNullException before any check can
        /// run.
        /// </summary>
        public AutoTagPreflightRunner(IServiceProvider services, AutoTagPipelineProfile profile)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        }

        /// <summary>
        /// The profile the preflight runs against: an EMZ run keeps its own profile, every other run uses Place.
        /// </summary>
        private AutoTagPipelineProfile PreflightProfile => _profile.IsEmz ? _profile : AutoTagPipelineProfile.Place;

        /// <summary>
        /// Captions and messages use the preflight profile's name, so a non-EMZ run is labelled
        /// with Place's display name.
        /// </summary>
        private string PreflightName => PreflightProfile.DisplayName;

        /// <summary>
        /// Prefix for every trail checkpoint raised here, for example
        /// "&lt;TrailCommandName&gt;.Preflight.PresetMismatch".
        /// </summary>
        private string PreflightTrail => PreflightProfile.TrailCommandName + ".Preflight";

        /// <summary>
        /// Returns at the first blocking check, or Ready with the settings, the window handle and
        /// the preset name reported by validation. reportProgress must be non-null and is called
        /// just before each stage starts.
        /// </summary>
        public AutoTagPreflightOutcome Run(Action<AutoTagLaunchStage, string> reportProgress)
        {
            Guard.ThrowIfNull(reportProgress, "reportProgress");
            // Collects warnings that should not stop the run so they can be shown once, either at
            // the end or when tag family repair fails.
            List<string> notices = new List<string>();

            AuthenticationGate authGate = _services.GetRequiredService<AuthenticationGate>();
            reportProgress(AutoTagLaunchStage.CheckingAuthentication, "Checking sign-in...");
            // A declined or failed sign-in cancels outright; no configuration redirect is offered.
            if (!authGate.EnsureAuthenticated())
            {
                return AutoTagPreflightOutcome.Cancelled("Sign-in cancelled.");
            }

            LicenseGate licenseGate = _services.GetRequiredService<LicenseGate>();
            reportProgress(AutoTagLaunchStage.CheckingLicense, "Checking license...");
            // A license failure also cancels with no redirect.
            if (!licenseGate.EnsureLicensed("AutoTag.Startup", includeDisplayName: true))
            {
                return AutoTagPreflightOutcome.Cancelled("License validation did not complete.");
            }

            // Preset reconciliation comes before the configuration reload, so the reload below
            // reads the configuration after any preset the user applies here.
            AutoTagPreflightOutcome? presetMismatch = ResolveProjectPreset();
            if (presetMismatch is not null)
            {
                return presetMismatch;
            }

            reportProgress(AutoTagLaunchStage.LoadingConfiguration, "Loading " + PreflightName + " configuration...");
            RuntimeGalvotoSettings config;
            // The using scope ends the ConfigLoad phase on every exit path, including the early
            // returns inside it.
            using (PipelineStopwatch.BeginPhase(PhaseKind.ConfigLoad))
            {
                IConfigService configService = _services.GetRequiredService<IConfigService>();
                // Reload comes before Current so the checks below read freshly loaded settings
                // rather than an earlier snapshot.
                configService.Reload();
                config = configService.Current;

                // A mapping failure blocks the run; the trail records the failure kind, and the
                // prompt's text becomes the cancel message if the user declines.
                if (config.TagMappingFailure is not null)
                {
                    string missingConfigMessage = config.TagMappingFailure.DisplayText;
                    Trail.Checkpoint(PreflightTrail + ".MappingUnavailable", config.TagMappingFailure.Kind.ToString());
                    return ShowConfigurationFixPrompt(
                            PreflightName + " can't use its configuration.",
                            missingConfigMessage)
                        ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                        : AutoTagPreflightOutcome.Cancelled(missingConfigMessage);
                }

                // The style check runs before the emptiness check, so a preset with the wrong
                // placement style is reported even if its mapping is also empty.
                AutoTagPreflightOutcome? presetStyleRefusal = CheckPresetStyle(config);
                if (presetStyleRefusal is not null)
                {
                    return presetStyleRefusal;
                }

                // No usable tag mapping blocks the run. The same text is the prompt body and the
                // cancel message.
                if (!AutoTagCommand.HasUsableTagMapping(config))
                {
                    string message = PreflightName
                        + " configuration is empty. Open Configure Auto-Tag and add at least one element family and tag rule before running "
                        + PreflightName
                        + ".";
                    return ShowConfigurationFixPrompt(PreflightName + " configuration is empty.", message)
                        ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                        : AutoTagPreflightOutcome.Cancelled(message);
                }
            }

            // The four profile load errors are checked in this fixed order and only the first
            // non-blank one is reported; an error made only of whitespace counts as none.
            if (!string.IsNullOrWhiteSpace(config.TagOrientationLoadError))
            {
                string message = BuildProfileBlockMessage(
                    ProfileKinds.TagOrientation.Noun, config.TagOrientationLoadError, config);
                return ShowConfigurationFixPrompt(
                        PreflightName + " can't tell which way to orient tags.",
                        message)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(message);
            }

            if (!string.IsNullOrWhiteSpace(config.DuctInsideLayoutLoadError))
            {
                string message = BuildProfileBlockMessage(
                    ProfileKinds.DuctInsideLayout.Noun, config.DuctInsideLayoutLoadError, config);
                return ShowConfigurationFixPrompt(
                        PreflightName + " can't tell how to arrange tags inside ducts.",
                        message)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(message);
            }

            if (!string.IsNullOrWhiteSpace(config.DuctTagRulesLoadError))
            {
                string message = BuildProfileBlockMessage(
                    ProfileKinds.DuctTagRules.Noun, config.DuctTagRulesLoadError, config);
                return ShowConfigurationFixPrompt(
                        PreflightName + " can't tell where duct runs need tags.",
                        message)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(message);
            }

            if (!string.IsNullOrWhiteSpace(config.SecondaryGroupLayoutLoadError))
            {
                string message = BuildProfileBlockMessage(
                    ProfileKinds.SecondaryGroupLayout.Noun, config.SecondaryGroupLayoutLoadError, config);
                return ShowConfigurationFixPrompt(
                        PreflightName + " can't tell how to arrange tags outside ducts.",
                        message)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(message);
            }

            // Validates the active preset against the current document; blockingPresetName is
            // passed on to Ready even when validation succeeds.
            reportProgress(AutoTagLaunchStage.ValidatingPreset, "Validating the active preset...");
            ITagMappingPresetRepository presetRepository = _services.GetRequiredService<ITagMappingPresetRepository>();
            ProjectFactsReader factsReader = _services.GetRequiredService<ProjectFactsReader>();
            if (!AutoTagCommand.TryValidateActiveConfigurationForCurrentDocument(
                    config,
                    presetRepository,
                    factsReader,
                    out string? blockingPresetName,
                    out IReadOnlyList<Galvoto.Revit.UI.ConfigEditor.ConfigEditorIssue> blockingIssues))
            {
                // Each blocking issue's title and description is written to the diagnostics log
                // before the summary message is built.
                string message = ReportBlockingIssues(
                    blockingPresetName,
                    blockingIssues.Select(issue => (issue.Title, issue.Description)));

                return ShowBlockingPresetIssuesPrompt(message)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(message);
            }

            reportProgress(AutoTagLaunchStage.RunningHealthChecks, "Checking the active Revit view...");
            using (PipelineStopwatch.BeginPhase(PhaseKind.HealthCheck))
            {
                // Health checks run against PreflightProfile, and any result other than Succeeded
                // cancels without a configuration prompt.
                HealthcheckRunOutcome healthcheckOutcome = _services.GetRequiredService<HealthcheckRunner>().Run(PreflightProfile);
                if (healthcheckOutcome.Result != Result.Succeeded)
                {
                    return AutoTagPreflightOutcome.Cancelled(PreflightName + " preflight was cancelled.");
                }

                notices.AddRange(healthcheckOutcome.Notices);
            }

            IntPtr revitWindowHandle;
            reportProgress(AutoTagLaunchStage.CheckingTagFamilies, "Checking configured tag families...");
            using (PipelineStopwatch.BeginPhase(PhaseKind.TagFamilyRepair))
            {
                // Turns off 'Rotate with Component' so tags stay horizontal.
                revitWindowHandle = RevitWindowHandle.GetHandle();
                TagFamilyRotateWithComponentRepairOrchestrator repairOrchestrator =
                    _services.GetRequiredService<TagFamilyRotateWithComponentRepairOrchestrator>();
                // When repair fails, the notices gathered so far are still shown before
                // cancelling, so health-check warnings are not lost.
                if (!repairOrchestrator.EnsureFamiliesSafe(
                        revitWindowHandle,
                        out int patchedFamilyCount))
                {
                    ShowNotices(revitWindowHandle, notices);
                    return AutoTagPreflightOutcome.Cancelled("Tag family repair failed.");
                }

                if (patchedFamilyCount > 0)
                {
                    // Picks singular or plural, e.g. 1 gives "1 tag family" and 3 gives "3 tag
                    // families".
                    string familyNoun = patchedFamilyCount == 1 ? "tag family" : "tag families";
                    notices.Add($"Turned off 'Rotate with Component' in {patchedFamilyCount} {familyNoun} to keep tags horizontal. Existing tags may change.");
                }
            }

            // Reached only when every check passed; shows all accumulated notices once before
            // returning Ready.
            ShowNotices(revitWindowHandle, notices);
            return AutoTagPreflightOutcome.Ready(
                config,
                revitWindowHandle,
                "Auto Tag is ready.",
                blockingPresetName);
        }

        /// <summary>
        /// Returns null when the run's profile accepts the active preset's domain together with the
        /// saved mapping. Otherwise it shows the fix prompt and returns the outcome of the user's
        /// choice.
        /// </summary>
        private AutoTagPreflightOutcome? CheckPresetStyle(RuntimeGalvotoSettings config)
        {
            TagMappingPresetDomain documentState =
                _services.GetRequiredService<ITagMappingPresetRepository>().GetActivePresetDomain();

            PresetRefusal? refusal = _profile.RefusePreset(documentState, config.SavedTagMapping);
            if (refusal is null)
            {
                return null;
            }

            // The effective style is used only to label the refusal in the trail; the wording
            // comes from the refusal kind and whether this run is EMZ.
            PlacementStyle actualStyle = AutoTagPipelineProfile.EffectivePresetStyle(documentState, config.SavedTagMapping);
            // PipingPresetForEmz must come first. Every other refusal is then split by whether this
            // run is EMZ.
            var (mainInstruction, message, showStyle) = refusal switch
            {
                PresetRefusal.PipingPresetForEmz => (
                    "EMZ runs on HVAC presets only.",
                    "The active preset is a Piping preset. Pipes always use Standard placement, so run Auto Tag on it, "
                        + "or activate an HVAC EMZ preset.",
                    "Piping"),
                _ when _profile.IsEmz => (
                    "EMZ requires an EMZ preset.",
                    "The active preset uses Standard placement. Run Auto Tag on it, or switch it to EMZ in Configure Auto-Tag.",
                    actualStyle.ToString()),
                _ => (
                    _profile.DisplayName + " requires a Standard preset.",
                    "The active preset uses EMZ placement. Run EMZ on it (EMZ also places the rows set to Standard), "
                        + "or switch it to Standard in Configure Auto-Tag.",
                    actualStyle.ToString()),
            };

            // Records "Piping" for the piping refusal and the effective placement style for the
            // others.
            Trail.Checkpoint(PreflightTrail + ".PresetStyleMismatch", showStyle);
            return ShowConfigurationFixPrompt(mainInstruction, message)
                ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                : AutoTagPreflightOutcome.Cancelled(message);
        }

        /// <summary>
        /// Keeps runs project-aware without requiring Configure to be opened first.
        /// </summary>
        private AutoTagPreflightOutcome? ResolveProjectPreset()
        {
            // The active project's key and name form one assignment context, used both to read
            // preset state and to change it.
            ActiveProjectPresetContext active =
                _services.GetRequiredService<IActiveProjectPresetContextReader>().ReadCurrentWithoutWriting();
            var assignment = new ProjectPresetAssignmentContext(active.ProjectKey, active.ProjectName);
            IPresetApplicationService presetService = _services.GetRequiredService<IPresetApplicationService>();
            ProjectPresetState state = presetService.ReadProjectPresetState(assignment);
            // A project whose active preset matches its assignment needs no prompt and continues.
            if (!state.ActiveDiffersFromAssigned)
            {
                return null;
            }

            // The null-forgiving operator relies on the state carrying an assigned preset whenever
            // it reports a mismatch.
            ProjectPresetRef assigned = state.Assigned!;
            // A deleted assignment with nothing active leaves neither option to offer, and
            // ShowPresetMismatchPrompt throws for that combination, so this case goes straight to
            // the configuration prompt.
            if (state.AssignedWasDeleted && state.Active is null)
            {
                Trail.Fail(PreflightTrail + ".PresetMismatch", "assigned-deleted-none-active");
                string message =
                    $"This project used '{assigned.Name}', which was deleted from the preset library, and no preset is active. Choose a preset in Configure Auto-Tag.";
                return ShowConfigurationFixPrompt("This project's preset was deleted.", message)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(message);
            }

            PresetMismatchChoice choice = ShowPresetMismatchPrompt(state);
            Trail.Checkpoint(PreflightTrail + ".PresetMismatch", choice.ToString());
            switch (choice)
            {
                case PresetMismatchChoice.ApplyAssigned:
                    // FailOnBlockingIssues makes activation report a failure rather than apply a
                    // preset that has blocking issues for this project.
                    PresetActivationOutcome outcome = presetService.ActivatePreset(
                        new PresetApplicationRequest(
                            assigned.Id,
                            PresetProjectIssuePolicy.FailOnBlockingIssues,
                            assignment));
                    // Arm order matters: a NotApplied carrying a ConfigurationFileFailure is
                    // matched before the general NotApplied, which keeps only blocking issues. Any
                    // unrecognised outcome type throws.
                    string? failureMessage = outcome switch
                    {
                        PresetActivationOutcome.Applied => null,
                        PresetActivationOutcome.NotApplied
                        {
                            Failure: ConfigurationFileFailure configurationFailure,
                        } => configurationFailure.DisplayText,
                        PresetActivationOutcome.NotApplied activation => ReportBlockingIssues(
                            activation.PresetName,
                            activation.Issues
                                .Where(issue => issue.IsBlocking)
                                .Select(issue => (issue.Title, issue.Description))),
                        PresetActivationOutcome.RecoveryRequired conflict => conflict.Failure.DisplayText,
                        _ => throw new InvalidOperationException(
                            "Unknown preset activation outcome " + outcome.GetType().Name + "."),
                    };

                    // Null means the assigned preset is active now, so run against it.
                    if (failureMessage is null)
                    {
                        return null;
                    }

                    // The trail records which outcome type stopped the activation.
                    Trail.Fail(PreflightTrail + ".PresetMismatch", outcome.GetType().Name);
                    return Fail("This project's preset could not be applied.", failureMessage);

                case PresetMismatchChoice.RunWithActive:
                    // Keeps the active preset and records it as this project's assignment, then
                    // continues the preflight with it.
                    presetService.AssignActivePreset(assignment);
                    return null;

                default:
                    // Covers an explicit Cancel and closing the dialog.
                    return AutoTagPreflightOutcome.Cancelled(PreflightName + " was cancelled before choosing a preset.");
            }

            // Local helper with the usual pattern: redirect to configuration if the user opens it,
            // otherwise cancel with the detail text.
            AutoTagPreflightOutcome Fail(string instruction, string detail) =>
                ShowConfigurationFixPrompt(instruction, detail)
                    ? AutoTagPreflightOutcome.RedirectToConfiguration("Opening Configure Auto-Tag...")
                    : AutoTagPreflightOutcome.Cancelled(detail);
        }

        /// <summary>
        /// Cancel is the enum's default value, and it is also what ShowPresetMismatchPrompt returns
        /// for any unrecognised dialog result.
        /// </summary>
        private enum PresetMismatchChoice
        {
            Cancel,
            ApplyAssigned,
            RunWithActive,
        }

        /// <summary>
        /// The links offered depend on state. The Apply link appears only when the assigned preset
        /// still exists, and the Run link only when some preset is active. For example, a deleted
        /// assignment with an active preset offers only Run and Cancel, and an existing assignment
        /// with nothing active offers only Apply and Cancel.
        /// </summary>
        private PresetMismatchChoice ShowPresetMismatchPrompt(ProjectPresetState state)
        {
            ProjectPresetRef assigned = state.Assigned!;
            ProjectPresetRef? active = state.Active;
            // Building the content throws for a deleted assignment with no active preset;
            // ResolveProjectPreset returns before calling here in that case.
            var dialog = new TaskDialog(PreflightName)
            {
                MainInstruction = state.AssignedWasDeleted
                    ? "This project's preset was deleted."
                    : "This project uses a different preset.",
                MainContent = state.AssignedWasDeleted
                    ? $"This project used '{assigned.Name}', which was deleted from the preset library. "
                      + (active is null
                          ? throw new InvalidOperationException("A deleted project preset with no active preset is not a choice.")
                          : $"'{active.Name}' is active from another project.")
                    : active is null
                        ? $"This project uses '{assigned.Name}', and no preset is active right now."
                        : $"This project uses '{assigned.Name}', but '{active.Name}' is active from another project.",
                CommonButtons = TaskDialogCommonButtons.Cancel,
            };

            if (!state.AssignedWasDeleted)
            {
                dialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink1,
                    "Apply '" + PresetNameLabel.Fit(assigned.Name) + "' and run",
                    "Make this project's preset active, then start " + PreflightName + ".");
            }

            if (active is not null)
            {
                dialog.AddCommandLink(
                    TaskDialogCommandLinkId.CommandLink2,
                    "Run with '" + PresetNameLabel.Fit(active.Name) + "'",
                    "Keep the active preset and use it for this project from now on.");
            }

            // Any result other than the two command links maps to Cancel.
            return dialog.Show() switch
            {
                TaskDialogResult.CommandLink1 => PresetMismatchChoice.ApplyAssigned,
                TaskDialogResult.CommandLink2 => PresetMismatchChoice.RunWithActive,
                _ => PresetMismatchChoice.Cancel,
            };
        }

        /// <summary>
        /// An empty list shows nothing. Otherwise each notice becomes a bullet line; for example
        /// ["A", "B"] shows "• A\n• B" and logs "A | B" to the trail. The caption uses the
        /// requested profile's name.
        /// </summary>
        private void ShowNotices(IntPtr revitWindowHandle, IReadOnlyList<string> notices)
        {
            if (notices.Count == 0)
            {
                return;
            }

            string note = string.Join("\n", notices.Select(notice => "• " + notice));
            Trail.Checkpoint(PreflightTrail + ".Notice", string.Join(" | ", notices));
            NativeToast.ShowOrDialog(revitWindowHandle, _profile.DisplayName + ": Please review", note, NativeToastKind.Warning, _profile.ToastHeading);
        }

        /// <summary>
        /// Enumerates the issues once, writing each to the diagnostics log. A blank preset name is
        /// worded as "The active preset".
        /// </summary>
        private string ReportBlockingIssues(string? presetName, IEnumerable<(string Title, string Description)> issues)
        {
            foreach ((string title, string description) in issues)
            {
                AutoTagPerformanceDiagnosticsLogger.Write(
                    $"PRESET_BLOCKING_ISSUE preset=\"{presetName}\" title=\"{title}\" description=\"{description}\"");
            }

            return (string.IsNullOrWhiteSpace(presetName)
                    ? "The active preset"
                    : "Preset '" + presetName + "'")
                + $" has blocking issues in this document. Open Configure Auto-Tag and review Issues before running {PreflightName}.";
        }

        /// <summary>
        /// Uses the standard fix prompt with a fixed heading, so it returns true only when the user
        /// chooses to open configuration.
        /// </summary>
        private bool ShowBlockingPresetIssuesPrompt(string message)
        {
            return ShowConfigurationFixPrompt("The active preset has blocking issues in this document.", message);
        }

        /// <summary>
        /// When global settings loaded, the message blames the named profile and appends its load
        /// error. When the global settings file itself failed, the message gives that file's path
        /// and the global error, and the profile's own loadError is left out.
        /// </summary>
        private string BuildProfileBlockMessage(string profileNoun, string loadError, RuntimeGalvotoSettings config)
        {
            if (string.IsNullOrWhiteSpace(config.GlobalSettingsLoadError))
            {
                return "The active " + profileNoun + " could not be loaded. Open Global Settings in Configure Auto-Tag and load a profile."
                    + $"\n\nDetails: {loadError}";
            }

            // The global settings file itself is unreadable, so name it and offer deleting it to recreate defaults.
            IRevitTagMappingPathService pathService = _services.GetRequiredService<IRevitTagMappingPathService>();
            return $"Galvoto could not read the global settings file, so it doesn't know which {profileNoun} is active."
                + "\n\nFile:\n" + pathService.GlobalSettingsPath
                + "\n\nDelete this file and run " + PreflightName + " again. Galvoto will recreate it with default settings."
                + " If the problem continues, contact Galvoto support."
                + $"\n\nDetails: {config.GlobalSettingsLoadError}";
        }

        /// <summary>
        /// Returns true only for the "Open Configure Auto-Tag" link; Cancel or closing the dialog
        /// returns false.
        /// </summary>
        private bool ShowConfigurationFixPrompt(string mainInstruction, string message)
        {
            var dialog = new TaskDialog(PreflightName)
            {
                MainInstruction = mainInstruction,
                MainContent = message,
                CommonButtons = TaskDialogCommonButtons.Cancel,
            };
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                "Open Configure Auto-Tag",
                "Open the configuration panel to update settings or review Issues.");
            return dialog.Show() == TaskDialogResult.CommandLink1;
        }
    }
}
