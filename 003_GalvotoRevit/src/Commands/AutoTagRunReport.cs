/*
 * Both methods pick their output by run surface: benchmark runs get one diagnostics log line each,
 * and every other surface gets a Revit dialog. Flatten keeps each logged message on a single
 * quoted line.
 */
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.Commands
{
    /// <summary>
    /// How a run's result is reported back to the user. Benchmark runs write failures and messages to the
    /// diagnostics log instead of showing dialogs.
    /// </summary>
    internal static class AutoTagRunReport
    {
        /// <summary>
        /// A blank message is replaced by a generic one naming the profile. Benchmark runs return
        /// Failed directly; elsewhere the result comes from FailedWithDialog.
        /// </summary>
        public static Result Fail(AutoTagRunSurface surface, AutoTagPipelineProfile profile, string userMessage)
        {
            if (string.IsNullOrWhiteSpace(userMessage))
            {
                userMessage = profile.DisplayName + " stopped without completing. Check logs or try again.";
            }

            if (surface == AutoTagRunSurface.Benchmark)
            {
                AutoTagPerformanceDiagnosticsLogger.Write("RUN_FAILED message=\"" + Flatten(userMessage) + "\"");
                return Result.Failed;
            }

            return ExternalCommandResults.FailedWithDialog("Galvoto " + profile.DisplayName, userMessage);
        }

        /// <summary>
        /// Unlike Fail, a blank message is passed through unchanged.
        /// </summary>
        public static void Inform(AutoTagRunSurface surface, AutoTagPipelineProfile profile, string userMessage)
        {
            if (surface == AutoTagRunSurface.Benchmark)
            {
                AutoTagPerformanceDiagnosticsLogger.Write("RUN_MESSAGE message=\"" + Flatten(userMessage) + "\"");
                return;
            }

            TaskDialog.Show("Galvoto " + profile.DisplayName, userMessage);
        }

        /// <summary>
        /// Line breaks become spaces and double quotes become single quotes, so the quoted message
        /// field stays on one line; for example a\r\n"b" becomes "a  'b'".
        /// </summary>
        private static string Flatten(string message) => message.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'");
    }
}
