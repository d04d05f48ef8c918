/*
 * Builds a bug-report request from the current Revit session, the OS description and the tails of
 * two local logs, and renders such a request as delimited plain text. Compose gathers every value
 * in one pass at call time. FormatClipboardText reads only the request it is given, so it can
 * format a report it did not build. The class keeps no state between calls.
 */
using System;
using System.Text;
using Autodesk.Revit.UI;
using Galvoto.Client.Api;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Telemetry
{
    /// <summary>
    /// Gathers the environment and the two log tails for a bug report.
    /// </summary>
    public static class BugReportComposer
    {
        /// <summary>
        /// 131072 is 128 × 1024, so each log tail is capped at 128 KiB by default; the clipboard
        /// headers print this constant as well.
        /// </summary>
        private const int DefaultTailBytes = 131072;

        /// <summary>
        /// Reads the Revit version, the OS text and both log tails, then stamps the report with the
        /// current UTC time, so the timestamp records when it was composed rather than when it was
        /// sent.
        /// </summary>
        public static BugReportRequest Compose(
            Guid sessionId,
            UIApplication? application,
            string? note = null,
            int tailBytes = DefaultTailBytes,
            string? packVersion = null)
        {
            // With no application, or an application without an inner Application, the Revit
            // version is null, and FormatClipboardText prints it as "?".
            string? revitVersion = application?.Application?.VersionNumber;
            string osVersion = SupportEnvironment.GetOsDescription();
            // Both tails are read with the same byte cap, so passing tailBytes = 4096 limits each
            // log to 4096 bytes.
            string trailTail = Trail.ReadTrailTail(tailBytes);
            string hostTail = Trail.ReadHostLogTail(tailBytes);

            return new BugReportRequest(
                sessionId,
                DateTimeOffset.UtcNow,
                packVersion,
                packVersion,
                revitVersion,
                osVersion,
                trailTail,
                hostTail,
                note);
        }

        /// <summary>
        /// Formats a report as plain text for clipboard hand-off, delimited so users can read or
        /// paste it.
        /// </summary>
        public static string FormatClipboardText(BugReportRequest report)
        {
            // Each optional header field that is null prints as "?", so the block always has the
            // same set of labelled lines apart from the note.
            var sb = new StringBuilder();
            sb.AppendLine("=== Galvoto bug report ===");
            sb.AppendLine($"pluginVersion: {report.PluginVersion ?? "?"}");
            sb.AppendLine($"packVersion: {report.PackVersion ?? "?"}");
            sb.AppendLine($"revit: {report.RevitVersion ?? "?"}");
            sb.AppendLine($"os: {report.OsVersion ?? "?"}");
            sb.AppendLine($"sessionId: {report.SessionId}");
            sb.AppendLine($"submittedUtc: {report.Timestamp:o}");
            // A note that is null, empty or only whitespace is left out entirely rather than
            // printed as an empty label.
            if (!string.IsNullOrWhiteSpace(report.Note))
            {
                sb.AppendLine($"note: {report.Note}");
            }

            sb.AppendLine();
            sb.AppendLine($"=== galvoto-trail.log (last {DefaultTailBytes} bytes) ===");
            // A null or empty tail prints as a placeholder, so the section header is never
            // followed by a blank body.
            sb.AppendLine(string.IsNullOrEmpty(report.TrailLogTail) ? "(empty or missing)" : report.TrailLogTail);
            sb.AppendLine();
            sb.AppendLine($"=== galvoto-host.log (current session from OnStartup, cap {DefaultTailBytes} bytes) ===");
            sb.AppendLine(string.IsNullOrEmpty(report.HostLogTail) ? "(empty or missing)" : report.HostLogTail);
            return sb.ToString();
        }
    }
}
