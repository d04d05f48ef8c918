/*
 * Turns one aligned pair into a metrics delta (one success plus one count for the pair's target
 * kind) and hands it to WeeklyUsageTelemetryHelper.Record under the current UTC week's start date.
 * With the delta go a callback that offers a given weekly state to the reporter as telemetry data,
 * and a logger that forwards the helper's stages to the checkpoint trail.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Align;
using Galvoto.Compute.Usage;

namespace Galvoto.Revit.Telemetry;

/// <summary>
/// Records each aligned pair into the weekly Align usage state and offers a finished week to
/// telemetry (as <see cref="Galvoto.Revit.ConduitConnect.ConnectConduitsUsageTelemetry"/> does).
/// </summary>
internal static class AlignUsageTelemetry
{
    public const string FileName = "align-usage.json";

    public static void RecordSuccess(
        RevitTelemetryReporter telemetryReporter,
        UIApplication application,
        Document document,
        View view,
        AlignTargetKind targetKind)
    {
        if (telemetryReporter == null)
            throw new ArgumentNullException(nameof(telemetryReporter));

        // The key is built from the enum member's name, so each target kind gets its own counter
        // key next to "successCount".
        var metrics = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            ["successCount"] = 1L,
            ["target" + targetKind + "Count"] = 1L,
        };

        WeeklyUsageTelemetryHelper.Record(
            FileName,
            "Align",
            WeeklyUsageWeek.GetUtcWeekStartDate(DateTime.UtcNow),
            metrics,
            state =>
            {
                try
                {
                    return telemetryReporter.TryRecordAlignUsageSummary(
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
