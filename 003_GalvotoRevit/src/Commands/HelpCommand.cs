using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Client.Auth.Browser;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Telemetry;

namespace Galvoto.Revit.Commands;

/// <summary>
/// The Help button: opens the help pages of the Galvoto website in the default browser.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class HelpCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            TrailCommandContext.BeginCommand("Help", commandData.Application);
            // The website is served from the origin of the configured API, as for sign-in.
            string url = new Uri(LoopbackBrowserSignIn.ResolveSiteBase(), "help").ToString();
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            Trail.Checkpoint("Help.Done", url);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            CommandErrorTelemetry.TryRecord(commandData, ex, "Help.Command");
            return ExternalCommandResults.FailedWithDialog(
                "Galvoto - Help",
                "The help pages could not open: " + ex.Message);
        }
    }
}
