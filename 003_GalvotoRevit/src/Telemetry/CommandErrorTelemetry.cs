/*
 * Records a failed command in the local trail and then, if the service container holds a telemetry
 * reporter, sends it as an error event with its Revit context. Any exception thrown after the
 * trail write is swallowed, so reporting cannot change the caller's failure path.
 */
using System;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Telemetry
{
    /// <summary>
    /// Records a command failure into the local trail and, when a reporter is registered, the
    /// telemetry reporter. No dialogs.
    /// </summary>
    public static class CommandErrorTelemetry
    {
        public static void TryRecord(
            ExternalCommandData commandData,
            Exception exception,
            string pipelineStage)
        {
            // The trail write sits before and outside the try, so it happens even when no reporter
            // is registered, and an exception from it reaches the caller.
            Trail.Fail(pipelineStage, exception);

            try
            {
                // A null provider yields a null reporter, which ends the method through the early
                // return.
                IServiceProvider? services = GalvotoApplication.Services;
                RevitTelemetryReporter? reporter = services?.GetService<RevitTelemetryReporter>();
                if (reporter is null)
                {
                    return;
                }

                // Reading the settings has its own try, so a failing configuration lookup still
                // lets the error go out, with a null config.
                RuntimeGalvotoSettings? settings = null;
                try
                {
                    settings = services?.GetService<IConfigService>()?.Current;
                }
                catch
                {
                }

                // When no document is active, both the document and the view are passed as null.
                UIDocument? uiDocument = commandData.Application.ActiveUIDocument;
                reporter.RecordError(
                    severity: "error",
                    exception,
                    pipelineStage: pipelineStage,
                    application: commandData.Application,
                    document: uiDocument?.Document,
                    view: uiDocument?.ActiveView,
                    config: settings);
            }
            catch (Exception)
            {
            }
        }
    }
}
