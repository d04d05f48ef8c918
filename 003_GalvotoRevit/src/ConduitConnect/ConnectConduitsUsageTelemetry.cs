using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Conduit.Join;
using Galvoto.Compute.Usage;
using Galvoto.Revit.Telemetry;

namespace Galvoto.Revit.ConduitConnect
{
    /// <summary>
    /// Records one Connect Conduits run into the weekly usage state and asks
    /// the telemetry reporter to evaluate a flush.
    /// </summary>
    internal static class ConnectConduitsUsageTelemetry
    {
        /// <summary>Records a single run and requests a weekly flush attempt.</summary>
        /// <param name="telemetryReporter">Reporter that receives the weekly summary on a flush.</param>
        /// <param name="application">Ribbon application.</param>
        /// <param name="document">Active document.</param>
        /// <param name="view">Active view.</param>
        /// <param name="joinCase">Recognised case, or <see cref="JoinCase.None"/> for a refusal.</param>
        /// <param name="result">Command outcome.</param>
        public static void RecordRun(
            RevitTelemetryReporter telemetryReporter,
            UIApplication application,
            Document document,
            View view,
            JoinCase joinCase,
            Result result)
        {
            // Checked up front because inside TryFlush a null reporter would only raise an
            // exception that the catch turns into a quiet "not flushed".
            if (telemetryReporter == null)
            {
                throw new ArgumentNullException(nameof(telemetryReporter));
            }

            // Each run adds 1 to runCount and to exactly one of success or failure; any result
            // other than Succeeded counts as a failure. The case key is built from the enum name,
            // e.g. ParallelOffset gives "caseParallelOffsetCount" and a refusal gives
            // "caseNoneCount". Keys are compared ordinally, so they are case-sensitive.
            Dictionary<string, long> metrics = new Dictionary<string, long>(StringComparer.Ordinal)
            {
                ["runCount"] = 1L,
                ["successCount"] = result == Result.Succeeded ? 1L : 0L,
                ["failureCount"] = result == Result.Succeeded ? 0L : 1L,
                ["case" + joinCase + "Count"] = 1L,
            };

            WeeklyUsageTelemetryHelper.Record(
                ConnectConduitsUsageStore.FileName,
                "ConnectConduits",
                WeeklyUsageWeek.GetUtcWeekStartDate(DateTime.UtcNow),
                metrics,
                state => TryFlush(telemetryReporter, application, document, view, state),
                (stage, detail) => Galvoto.Compute.Logging.Trail.Checkpoint(stage, detail));
        }

        private static bool TryFlush(
            RevitTelemetryReporter telemetryReporter,
            UIApplication? application,
            Document? document,
            View? view,
            WeeklyUsageStateDto state)
        {
            // Any exception from the reporter or the conversion becomes false, so TryFlush itself
            // never throws, and false reports that no flush happened.
            try
            {
                return telemetryReporter.TryRecordConnectConduitsUsageSummary(
                    application,
                    document,
                    view,
                    WeeklyUsageTelemetryHelper.ToTelemetryData(state));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
