using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Telemetry;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.BugReport;

namespace Galvoto.Revit.Commands;

/// <summary>
/// "Found a bug?": asks for a note, then sends it with the trail and host log tails. A report that
/// cannot be sent is put on the clipboard instead.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class SendBugReportCommand : IExternalCommand
{
    private const string DialogTitle = "Galvoto - Found a bug?";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            TrailCommandContext.BeginCommand("SendBugReport", commandData.Application);
            IServiceProvider services = GalvotoApplication.EnsureServices();
            string? note = AskForNote(RevitWindowHandle.GetHandle(commandData.Application));
            if (note is null)
            {
                Trail.Checkpoint("SendBugReport.Note", "cancel");
                return Result.Cancelled;
            }

            GalvotoTelemetrySession session = services.GetRequiredService<GalvotoTelemetrySession>();
            BugReportRequest report = BugReportComposer.Compose(
                session.Id,
                commandData.Application,
                note,
                packVersion: session.PackVersion);
            ITelemetryService telemetry = services.GetRequiredService<ITelemetryService>();
            try
            {
                BugReportData sent = services.GetRequiredService<IAuthSessionManager>()
                    .ExecuteAuthorizedAsync(accessToken => telemetry.SubmitBugReportAsync(accessToken, report))
                    .GetAwaiter().GetResult();
                Trail.Checkpoint("SendBugReport.Sent", sent.Id);
                TaskDialog.Show(DialogTitle, $"Thank you. Your bug report was sent (reference {sent.Id}).");
                return Result.Succeeded;
            }
            catch (Exception error) when (
                error is SessionEndedException or GalvotoApiException
                    or HttpRequestException or TaskCanceledException)
            {
                // Signed out or unreachable: the report goes to the clipboard for the user to send.
                Trail.Fail("SendBugReport.Submit", error);
                string reason = error is SessionEndedException
                    ? "Sign in to send bug reports from Revit."
                    : "The bug report could not be sent: " + error.Message;
                string handOff = TryCopyToClipboard(BugReportComposer.FormatClipboardText(report))
                    ? "The report was copied to the clipboard; paste it into an email to support."
                    : "The report could not be copied to the clipboard either.";
                return ExternalCommandResults.FailedWithDialog(DialogTitle, reason + "\n\n" + handOff);
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            Trail.Checkpoint("SendBugReport.Cancel");
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            CommandErrorTelemetry.TryRecord(commandData, ex, "SendBugReport.Command");
            return ExternalCommandResults.FailedWithDialog(
                DialogTitle,
                "The bug report window could not open: " + ex.Message);
        }
    }

    /// <summary>
    /// Null when the user closes the window without sending. Kept apart so a runtime without WPF
    /// fails on this call, inside the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string? AskForNote(IntPtr owner)
    {
        var viewModel = new BugReportNoteViewModel();
        var window = new BugReportNoteWindow(viewModel);
        return RevitDialogHelper.ShowDialogWithOwner(window, owner, RevitWindowChrome.BlockingDialog) == true
            ? viewModel.Note ?? string.Empty
            : null;
    }

    private static bool TryCopyToClipboard(string text)
    {
        try
        {
            SetClipboardText(text);
            return true;
        }
        catch (Exception)
        {
            // The clipboard may be held by another process, or there is none.
            return false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetClipboardText(string text) => System.Windows.Clipboard.SetText(text);
}
