/*
 * Creates sheets from a user-prepared sheet list. It first requires an active project document and
 * view, then passes authentication and license gates. The document's title blocks feed a modal
 * dialog, whose accepted request's row assignments go to the orchestrator. Success shows a toast
 * with the count. Failure shows a dialog naming the failing row, sheet number, name and reason. A
 * Revit cancellation returns Cancelled; other exceptions are recorded to telemetry and shown as a
 * failed dialog.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Auth;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Notifications;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.CreateSheets;

namespace Galvoto.Revit.Commands;

[Transaction(TransactionMode.Manual)]
public sealed class CreateSheetsCommand : IExternalCommand
{
    public Result Execute(
        ExternalCommandData commandData,
        ref string message,
        ElementSet elements)
    {
        try
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            // These checks run before the trail starts. A missing UI document or view throws into
            // the general catch and becomes a failed dialog with telemetry.
            if (uiDoc is null)
            {
                throw new InvalidOperationException("CreateSheetsCommand.Execute: no active UIDocument.");
            }

            Document doc = uiDoc.Document
                ?? throw new InvalidOperationException("CreateSheetsCommand.Execute: no active document.");
            if (uiDoc.ActiveView is null)
            {
                throw new InvalidOperationException("CreateSheetsCommand.Execute: no active view.");
            }

            // Family documents are refused before the gates, so the user sees no sign-in or
            // license prompt.
            if (doc.IsFamilyDocument)
            {
                return ExternalCommandResults.FailedWithDialog(
                    "Galvoto - Create Sheets",
                    "Create Sheets only works in a project document. Open a project (.rvt) and try again.");
            }

            TrailCommandContext.BeginCommand("CreateSheets", commandData.Application);
            IServiceProvider services = GalvotoApplication.EnsureServices();
            if (!services.GetRequiredService<AuthenticationGate>().EnsureAuthenticated(commandData.Application))
            {
                Trail.Checkpoint("CreateSheets.Auth", "cancel");
                return Result.Cancelled;
            }
            if (!services.GetRequiredService<LicenseGate>().EnsureLicensed("CreateSheets.Startup"))
            {
                Trail.Fail("CreateSheets.License", "blocked");
                return Result.Cancelled;
            }
            Trail.Checkpoint("CreateSheets.Gates", "ok");

            System.Collections.Generic.IReadOnlyList<TitleBlockOption> titleBlocks =
                CreateSheetsOrchestrator.GetTitleBlocks(doc);
            // Having no title blocks is only logged. The dialog still opens with the empty list.
            if (titleBlocks.Count == 0)
            {
                Trail.Checkpoint("CreateSheets.TitleBlocks", "none");
            }

            CreateSheetsViewModel viewModel = new(titleBlocks);
            bool? dialogResult = ShowWindow(viewModel, Galvoto.Revit.Runtime.RevitWindowHandle.GetHandle(commandData.Application));
            // A dialog that returns true but leaves Request null is handled the same as closing
            // the dialog.
            if (dialogResult != true || viewModel.Request is null)
            {
                Trail.Checkpoint("CreateSheets.Dialog", "cancel");
                return Result.Succeeded;
            }

            CreateSheetsRequest request = viewModel.Request;
            Trail.Checkpoint(
                "CreateSheets.Dialog",
                $"defaultTitleBlock={request.DefaultTitleBlockDisplayName} assignments={request.Assignments.Count} warnings={request.Warnings.Count}");
            // Only the assignments reach the orchestrator; the default title block name and the
            // warnings are used just for the trail entry.
            CreateSheetsResult result = CreateSheetsOrchestrator.CreateSheets(doc, request.Assignments);
            if (result.Succeeded)
            {
                Trail.Checkpoint("CreateSheets.Create", $"created={result.CreatedCount}");
                // A count of 1 gets singular wording; any other count, including 0, uses the
                // plural form.
                string summary = result.CreatedCount == 1
                    ? "1 sheet created."
                    : $"{result.CreatedCount} sheets created.";
                NativeToast.ShowOrDialog(
                    uiApp.MainWindowHandle,
                    "Galvoto - Create Sheets",
                    summary,
                    NativeToastKind.Success);
                Trail.Checkpoint("CreateSheets.Done");
                return Result.Succeeded;
            }

            CreateSheetsFailure failure = result.Failure!;
            Trail.Checkpoint("CreateSheets.Create", $"failed row={failure.SourceRowIndex}");
            // A row index of 0 picks the "before any sheets" lead. Any other value names the row;
            // for example, 7 gives "Stopped at row 7 of the sheet list file."
            string lead = failure.SourceRowIndex == 0
                ? "Create Sheets failed before any sheets were created."
                : $"Stopped at row {failure.SourceRowIndex} of the sheet list file.";
            // The parts are joined with newlines, and each empty string becomes a blank line
            // between sections of the dialog.
            string dialog = string.Join(
                "\n",
                lead,
                string.Empty,
                "Sheet Number: " + failure.SheetNumber,
                "Sheet Name:   " + failure.SheetName,
                string.Empty,
                "Reason:",
                "  " + failure.Reason,
                string.Empty,
                "No sheets were created. Fix the row in your file and run Create Sheets again.");
            return ExternalCommandResults.FailedWithDialog("Galvoto - Create Sheets", dialog);
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            Trail.Checkpoint("CreateSheets.Cancel");
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            CommandErrorTelemetry.TryRecord(commandData, ex, "CreateSheets.Command");
            return ExternalCommandResults.FailedWithDialog(
                "Galvoto - Create Sheets",
                "Create Sheets failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Kept apart so a runtime without WPF fails on this call, inside the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool? ShowWindow(CreateSheetsViewModel viewModel, IntPtr owner)
    {
        Window window = new CreateSheetsWindow(viewModel);
        // The dialog is owned by Revit's main window handle and runs modally, so Execute waits
        // here until it closes.
        RevitDialogHelper.SetOwner(window, owner, RevitWindowChrome.BlockingDialog);
        return window.ShowDialog();
    }
}
