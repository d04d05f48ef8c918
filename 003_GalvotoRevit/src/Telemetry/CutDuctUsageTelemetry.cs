/*
 * Turns one Cut Ducts run into a metrics delta (one run plus the run's selected, cut, skipped and
 * failed counts) and hands it to WeeklyUsageTelemetryHelper.Record under the current UTC week's
 * start date. With the delta go a callback that offers a given weekly state to the reporter as
 * telemetry data, and a logger that forwards the helper's stages to the checkpoint trail.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Usage;

namespace Galvoto.Revit.Telemetry;

/// <summary>
/// Records one Cut Ducts run into the weekly usage state and offers a finished week to telemetry.
/// </summary>
internal static class CutDuctUsageTelemetry
{
    public const string FileName = "cut-duct-usage.json";

    public static void RecordRun(
        RevitTelemetryReporter telemetryReporter,
        UIApplication application,
        Document document,
        View view,
        int selected,
        int cut,
        int skipped,
        int failed)
    {
        if (telemetryReporter == null)
            throw new ArgumentNullException(nameof(telemetryReporter));

        // The int counts are widened to long, and runCount is always 1, so each call adds exactly
        // one run whatever the counts are.
        var metrics = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            ["runCount"] = 1L,
            ["selectedCount"] = selected,
            ["cutCount"] = cut,
            ["skippedCount"] = skipped,
            ["failedCount"] = failed,
        };

        WeeklyUsageTelemetryHelper.Record(
            FileName,
            "CutDucts",
            WeeklyUsageWeek.GetUtcWeekStartDate(DateTime.UtcNow),
            metrics,
            state =>
            {
                try
                {
                    return telemetryReporter.TryRecordCutDuctUsageSummary(
                        application, document, view, WeeklyUsageTelemetryHelper.ToTelemetryData(state));
                }
                catch (Exception)
                {
                    // Any reporter exception becomes false, so a reporting failure reaches the
                    // helper as an unsuccessful attempt instead of escaping from Record.
                    return false;
                }
            },
            (stage, detail) => Galvoto.Compute.Logging.Trail.Checkpoint(stage, detail));
    }
}
