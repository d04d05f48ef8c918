/*
 * Revit command that opens the Auto-Tag configuration editor. It records a trail checkpoint for
 * completion or cancellation, and turns any other exception into telemetry plus a failure dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI.ConfigEditor;
using System;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ConfigureAutoTagCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            try
            {
                // The trail context is started before the editor opens, so the checkpoints below
                // are recorded under this command.
                TrailCommandContext.BeginCommand("ConfigureAutoTag", commandData.Application);
                ConfigEditorWindowLauncher.Show(commandData.Application);
                Trail.Checkpoint("ConfigureAutoTag.Done");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit's cancellation exception is reported as Cancelled, not as a failure, and
                // no error dialog is shown.
                Trail.Checkpoint("ConfigureAutoTag.Cancel");
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // The exception is passed to telemetry before the dialog is built; the dialog
                // shows only a summary of where the error happened.
                CommandErrorTelemetry.TryRecord(commandData, ex, "ConfigureAutoTag.Command");
                return ExternalCommandResults.FailedWithDialog(
                    "Galvoto",
                    "Configure Auto Tag failed: " + ExceptionLocation.Summarize(ex));
            }
        }
    }
}
