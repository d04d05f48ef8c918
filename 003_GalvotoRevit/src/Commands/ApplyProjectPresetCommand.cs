/*
 * Applies the preset assigned to the open project from a Revit command. Execute resolves services
 * and opens a Revit context scope for the whole run. It then reads the current project's key,
 * looks up that project's preset assignment, and asks the preset application service to activate
 * the preset. Each activation outcome becomes a command result: Applied shows a success toast,
 * while NotApplied and RecoveryRequired show a dialog that can open the configuration editor. Any
 * other outcome is thrown and handled by the invalid-operation catch, and Trail checkpoints and
 * failures record each step along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Notifications;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI.ConfigEditor;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.Commands
{
    [TransactionAttribute(TransactionMode.Manual)]
    public sealed class ApplyProjectPresetCommand : IExternalCommand
    {
        private const string DialogTitle = "Galvoto";

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            var serviceProvider = GalvotoApplication.EnsureServices();
            // The scope encloses the whole try/catch, so it stays open while result dialogs are
            // shown and is disposed only after exceptions have been turned into results.
            using (serviceProvider.GetRequiredService<IRevitContextScopeFactory>()
                .BeginScope(new RevitCommandContext(commandData.Application)))
            {
                try
                {
                    TrailCommandContext.BeginCommand("ApplyProjectPreset", commandData.Application);
                    var projectPresetContextReader = serviceProvider.GetRequiredService<IActiveProjectPresetContextReader>();
                    var projectPresetRepository = serviceProvider.GetRequiredService<IProjectPresetAssignmentRepository>();
                    var presetApplicationService = serviceProvider.GetRequiredService<IPresetApplicationService>();
                    var projectContext = projectPresetContextReader.ReadCurrent();

                    // With no assignment for the project key, the command returns Failed with a
                    // dialog and activation is never attempted.
                    var assignment = projectPresetRepository.GetAssignment(new ProjectPresetKey(projectContext.ProjectKey));
                    if (assignment is null)
                    {
                        Trail.Fail("ApplyProjectPreset.Assignment", "none");
                        return ExternalCommandResults.FailedWithDialog(
                            DialogTitle,
                            $"No preset assignment was found for project {projectContext.ProjectName}.");
                    }

                    Trail.Checkpoint("ApplyProjectPreset.Apply", "start");
                    // The request carries the assigned preset id, the FailOnBlockingIssues policy,
                    // and the project key and name as assignment context.
                    var activationResult = presetApplicationService.ActivatePreset(new PresetApplicationRequest(
                        PresetId: assignment.PresetId,
                        ProjectIssuePolicy: PresetProjectIssuePolicy.FailOnBlockingIssues,
                        AssignmentContext: new ProjectPresetAssignmentContext(
                            projectContext.ProjectKey,
                            projectContext.ProjectName)));

                    if (activationResult is PresetActivationOutcome.Applied applied)
                    {
                        Trail.Checkpoint("ApplyProjectPreset.Done", "applied");
                        var successMessage =
                            $"Preset '{applied.PresetName}' was applied for the current project.";
                        NativeToast.ShowOrDialog(
                            commandData.Application.MainWindowHandle,
                            DialogTitle,
                            successMessage,
                            NativeToastKind.Success);
                        return Result.Succeeded;
                    }

                    if (activationResult is PresetActivationOutcome.NotApplied notApplied)
                    {
                        Trail.Fail(
                            "ApplyProjectPreset.Apply",
                            $"blocked issues={notApplied.Issues.Count} failure={notApplied.Failure?.Kind.ToString() ?? "none"}");
                        return ShowBlockedApplyDialog(
                            commandData,
                            $"Preset '{notApplied.PresetName}' could not be applied to {projectContext.ProjectName}.",
                            notApplied.Failure is null
                                ? BuildBlockedSummary(notApplied.Issues)
                                : notApplied.Failure.DisplayText);
                    }

                    if (activationResult is PresetActivationOutcome.RecoveryRequired recovery)
                    {
                        Trail.Fail("ApplyProjectPreset.Apply", "recovery-required");
                        return ShowBlockedApplyDialog(
                            commandData,
                            $"Galvoto could not finish applying preset '{recovery.PresetName}'.",
                            recovery.Failure.DisplayText);
                    }

                    // This is reached only when the outcome is none of the three handled types,
                    // and the catch below shows this message to the user.
                    throw new InvalidOperationException("Preset activation returned an unknown outcome.");
                }
                catch (InvalidOperationException ex)
                {
                    // Invalid operations, including the unknown-outcome case above, show the
                    // exception message directly and skip error telemetry.
                    Trail.Fail("ApplyProjectPreset.Command", "invalid-operation");
                    return ExternalCommandResults.FailedWithDialog(DialogTitle, ex.Message);
                }
                catch (Exception ex)
                {
                    // Any other exception is recorded through telemetry and reported with a
                    // summarised location instead of its raw message.
                    CommandErrorTelemetry.TryRecord(commandData, ex, "ApplyProjectPreset.Command");
                    return ExternalCommandResults.FailedWithDialog(
                        DialogTitle,
                        $"Apply Project Preset failed: {ExceptionLocation.Summarize(ex)}");
                }
            }

        }

        /// <summary>
        /// Shows a task dialog with Cancel as the default and one command link, and choosing the
        /// link opens the configuration editor. Both paths return Cancelled, so a blocked apply is
        /// reported to Revit as cancelled rather than failed.
        /// </summary>
        private static Result ShowBlockedApplyDialog(
            ExternalCommandData commandData,
            string mainInstruction,
            string mainContent)
        {
            var dialog = new TaskDialog(DialogTitle)
            {
                MainInstruction = mainInstruction,
                MainContent = mainContent,
                CommonButtons = TaskDialogCommonButtons.Cancel,
                DefaultButton = TaskDialogResult.Cancel,
            };
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                "Open Configure Auto-Tag",
                "Open the configuration panel and review the Issues now.");

            var result = dialog.Show();
            if (result == TaskDialogResult.CommandLink1)
            {
                Trail.Checkpoint("ApplyProjectPreset.Redirect", "open-config");
                ConfigEditorWindowLauncher.Show(commandData.Application);
            }

            return Result.Cancelled;
        }

        /// <summary>
        /// Builds the dialog text when activation gave issues but no failure. For example, three
        /// issues with one blocking yields "It has 3 issues for this document (1 is blocking)."
        /// </summary>
        private static string BuildBlockedSummary(IReadOnlyList<PresetProjectIssue> issues)
        {
            // An empty list gets a generic hint, because there are no counts to report.
            if (issues.Count == 0)
            {
                return "No details were reported for the failure. "
                    + "Open Configure Auto-Tag to review the configuration and try again.";
            }

            var issueLabel = issues.Count == 1 ? "1 issue" : $"{issues.Count} issues";
            // Blocking issues are counted separately, so a list with none blocking reads "0 are
            // blocking".
            var blockingCount = issues.Count(issue => issue.IsBlocking);
            var blockingLabel = blockingCount == 1 ? "1 is blocking" : $"{blockingCount} are blocking";
            return $"It has {issueLabel} for this document ({blockingLabel}). "
                + "Open Configure Auto-Tag and review the Issues before applying the preset again.";
        }
    }
}
