using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI.Chat;

namespace Galvoto.Revit.Commands;

/// <summary>
/// The Messages button: opens the chat with the Galvoto team, or brings it to the front.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class MessagesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            TrailCommandContext.BeginCommand("Messages", commandData.Application);
            ShowWindow(RevitWindowHandle.GetHandle(commandData.Application));
            Trail.Checkpoint("Messages.Done");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            CommandErrorTelemetry.TryRecord(commandData, ex, "Messages.Command");
            return ExternalCommandResults.FailedWithDialog(
                "Galvoto - Messages",
                "The messages window could not open: " + ex.Message);
        }
    }

    /// <summary>
    /// Kept apart so a runtime without WPF fails on this call, inside the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowWindow(IntPtr owner) => ChatWindowLauncher.Show(owner);
}
