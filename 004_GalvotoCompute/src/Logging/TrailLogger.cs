/*
 * Resolves fixed log paths under the roaming application-data folder and appends timestamped,
 * level-tagged lines to the trail log. Trail keeps the most recent checkpoint stage under Gate,
 * and each FAIL line includes it as lastCp. Lines are written under Gate, and when the log reaches
 * 5 MB it is rolled into a single ".1" archive. The read methods return the tail of the trail log
 * for reports, and the tail of the host log cut at the last session-start marker; both return
 * empty text on any error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvoto.Compute.Logging;

public static class TrailPaths
{
    /// <summary>
    /// Resolves to a "Galvoto" folder inside the user's roaming application-data directory, which
    /// all three log paths share.
    /// </summary>
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Galvoto");

    public static string TrailLogPath { get; } = Path.Combine(AppDataDirectory, "galvoto-trail.log");

    public static string HostLogPath { get; } = Path.Combine(AppDataDirectory, "galvoto-host.log");
}

public static class Trail
{
    /// <summary>Rotate <see cref="TrailPaths.TrailLogPath"/> when it grows past this size (2 files max).</summary>
    private const long MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Default report tail is 128 KiB, which equals 131,072.
    /// </summary>
    public const int DefaultReportTailBytes = 128 * 1024;

    /// <summary>
    /// Scan window (bytes) read from the end of galvoto-host.log before slicing at the
    /// last <see cref="HostSessionStartMarker"/>. Must be comfortably larger than one session's
    /// log volume; otherwise a "previous session only" host tail would tear if this process wrote
    /// very little yet.
    /// </summary>
    private const int HostSessionSearchWindowBytes = 1024 * 1024;

    /// <summary>Emitted once per Revit process at plugin startup; used by <see cref="Trail"/> bootstrap diagnostics.</summary>
    public const string HostSessionStartMarker = "=== GalvotoHostApplication.OnStartup START ===";

    private static readonly object Gate = new();
    /// <summary>
    /// Once set, further banner calls do nothing until ResetSessionBanner or
    /// ResetSessionBannerForTests clears the flag.
    /// </summary>
    private static bool _sessionBannerWritten;
    private static string _lastCheckpointStage = "none";

    public static string GetOsDescription() => RuntimeInformation.OSDescription;

    public static string LastCheckpointStage
    {
        get
        {
            lock (Gate)
            {
                return _lastCheckpointStage;
            }
        }
    }

    /// <summary>Writes once per process so hang capture (checkpoint dump) has a stable session id.</summary>
    public static void WriteSessionBanner(
        string? pluginVersion,
        string? revitVersion,
        Guid sessionId,
        IReadOnlyDictionary<string, string>? extra = null)
    {
        lock (Gate)
        {
            // The flag is checked and set under the lock, so two concurrent callers still produce
            // only one banner.
            if (_sessionBannerWritten)
                return;
            _sessionBannerWritten = true;
            _lastCheckpointStage = "none";
        }

        var sb = new StringBuilder();
        sb.Append("session pluginVersion=").Append(pluginVersion ?? "?");
        sb.Append(" revit=").Append(revitVersion ?? "?");
        sb.Append(" os=").Append(GetOsDescription());
        sb.Append(" sessionId=").Append(sessionId);
        sb.Append(" utc=").Append(DateTime.UtcNow.ToString("o"));
        if (extra is not null)
        {
            foreach (var kv in extra)
            {
                // Entries with blank keys are skipped. A null value is written as an empty string
                // after '='.
                if (string.IsNullOrWhiteSpace(kv.Key))
                    continue;
                sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value ?? "");
            }
        }

        AppendLine("BANNER", sb.ToString());
    }

    public static void BeginCommand(string commandName, string? documentStateDetail = null)
    {
        if (string.IsNullOrWhiteSpace(commandName)) return;
        // A command named "Export" is recorded as the checkpoint "Export.Start".
        Checkpoint(commandName.Trim() + ".Start", documentStateDetail);
    }

    public static void Checkpoint(string stage, string? detail = null)
    {
        if (string.IsNullOrWhiteSpace(stage)) return;
        var normalizedStage = stage.Trim();
        lock (Gate)
        {
            // Stores the stage before writing the line, so a Fail call made at the same moment
            // already reports it as lastCp.
            _lastCheckpointStage = normalizedStage;
        }

        var message = string.IsNullOrWhiteSpace(detail)
            ? normalizedStage
            : normalizedStage + " " + detail.Trim();
        AppendLine("CP", message);
        // The lambda runs only if the AutoTag performance logger is enabled. It mirrors the
        // checkpoint there along with that logger's clock.
        AutoTagPerformanceDiagnosticsLogger.WriteLazy(
            () => "CP " + message + " | " + AutoTagPerformanceDiagnosticsLogger.RuntimeClock());
    }

    public static void Note(string stage, string detail)
    {
        if (string.IsNullOrWhiteSpace(stage)) return;
        AppendLine("NOTE", stage.Trim() + ": " + detail.Trim());
    }

    public static void Fail(string stage, Exception exception)
    {
        // A null exception is passed to the string overload, which still records the stage and
        // lastCp.
        if (exception is null)
        {
            Fail(stage, "exception was null");
            return;
        }

        var typeName = exception.GetType().FullName ?? exception.GetType().Name;
        var summary = $"{stage}: {typeName}: {exception.Message} lastCp={LastCheckpointStage}";
        AppendLine("FAIL", summary);
        var details = exception.ToString();
        // The full exception text is cut at 4000 characters and written as a second FAIL line
        // after the one-line summary.
        if (details.Length > 4000)
        {
            details = details.Substring(0, 4000) + "…(truncated)";
        }

        AppendLine("FAIL", details);
    }

    public static void Fail(string stage, string? reason)
    {
        if (string.IsNullOrWhiteSpace(stage)) return;
        var last = LastCheckpointStage;
        // With a blank reason, only the stage and lastCp are written, for example "Export.Start
        // lastCp=none".
        var message = string.IsNullOrWhiteSpace(reason)
            ? stage.Trim() + " lastCp=" + last
            : $"{stage.Trim()}: {reason.Trim()} lastCp={last}";
        AppendLine("FAIL", message);
    }

    /// <summary>Reads up to <paramref name="maxBytes"/> UTF-8 bytes from the end of the trail file (empty if missing).</summary>
    public static string ReadTrailTail(int maxBytes = DefaultReportTailBytes)
    {
        return ReadLastBytes(TrailPaths.TrailLogPath, maxBytes);
    }

    /// <summary>
    /// Host debug log tail, **only the current Revit process session** (anchored at the last
    /// <see cref="HostSessionStartMarker"/> inside a large tail buffer). Older sessions stay on disk
    /// but are excluded so support sees one clear session per report.
    /// </summary>
    public static string ReadHostLogTail(int maxBytes = DefaultReportTailBytes)
    {
        return ReadHostLogSessionSlice(TrailPaths.HostLogPath, maxBytes);
    }

    public static void ResetSessionBannerForTests()
    {
        lock (Gate)
        {
            _sessionBannerWritten = false;
            _lastCheckpointStage = "none";
        }
    }

    public static void ResetSessionBanner()
    {
        lock (Gate)
        {
            _sessionBannerWritten = false;
            _lastCheckpointStage = "none";
        }
    }

    internal static string ReadHostLogSessionSlice(string path, int maxBytes)
    {
        if (maxBytes <= 0) return string.Empty;
        try
        {
            if (!File.Exists(path)) return string.Empty;
            // Searches at least 1 MiB from the end, so the last session marker can be found even
            // when maxBytes is small.
            var window = Math.Max(maxBytes, HostSessionSearchWindowBytes);
            var buffer = ReadLastBytes(path, window);
            if (string.IsNullOrEmpty(buffer)) return string.Empty;

            var idx = buffer.LastIndexOf(HostSessionStartMarker, StringComparison.Ordinal);
            // Without a marker in the window, the whole window is treated as the current session.
            var sliceBeforeTrim = idx >= 0 ? buffer.Substring(idx) : buffer;
            if (sliceBeforeTrim.Length <= maxBytes)
                return sliceBeforeTrim;

            // Trimming counts characters of the decoded slice. A 300,000-character slice with
            // maxBytes 131,072 keeps its last 131,072 characters.
            var tail = sliceBeforeTrim.Substring(sliceBeforeTrim.Length - maxBytes);
            var firstNl = tail.IndexOf('\n');
            // Drops the partial first line left by the cut, unless the only newline is the last
            // character.
            if (firstNl >= 0 && firstNl + 1 < tail.Length)
                tail = tail.Substring(firstNl + 1);
            return "(host log: truncated to last " + maxBytes + " bytes of current Revit session)\n" + tail;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void AppendLine(string level, string message)
    {
        try
        {
            // Uses a UTC ISO-style timestamp and pads the level to five characters on the left, so
            // "CP" is written as "CP   " and "FAIL" as "FAIL ".
            var line = $"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}] {level,-5} {message}";
            lock (Gate)
            {
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                // Rotation and the append both happen under Gate, so no line from this process is
                // written between the size check and the move.
                RotateIfNeeded_NoLock();
                File.AppendAllText(TrailPaths.TrailLogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Never break host operations for diagnostics.
        }
    }

    /// <summary>
    /// Caller must hold Gate. At 5 MB or more, the current log is renamed to ".1" and any earlier
    /// ".1" is deleted first, so at most two files exist.
    /// </summary>
    private static void RotateIfNeeded_NoLock()
    {
        try
        {
            if (!File.Exists(TrailPaths.TrailLogPath)) return;
            var info = new FileInfo(TrailPaths.TrailLogPath);
            if (info.Length < MaxFileBytes) return;
            var archived = TrailPaths.TrailLogPath + ".1";
            if (File.Exists(archived)) File.Delete(archived);
            File.Move(TrailPaths.TrailLogPath, archived);
        }
        catch
        {
            // Best-effort rotation only.
        }
    }

    /// <summary>Up to the last <paramref name="maxBytes"/> bytes as UTF-8 (trimmed on UTF-8 boundaries).</summary>
    private static string ReadLastBytes(string path, int maxBytes)
    {
        if (maxBytes <= 0) return string.Empty;
        try
        {
            if (!File.Exists(path)) return string.Empty;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var total = fs.Length;
            if (total == 0) return string.Empty;
            var length = (int)Math.Min(total, maxBytes);
            // Seeks back from the end of the file, so only the last `length` bytes are read,
            // however large the file is.
            fs.Seek(-length, SeekOrigin.End);
            var buffer = new byte[length];
            var read = 0;
            // Read may return fewer bytes than asked for, so the loop continues until the buffer
            // is full or the stream ends.
            while (read < length)
            {
                var n = fs.Read(buffer, read, length - read);
                if (n == 0) break;
                read += n;
            }

            if (read <= 0) return string.Empty;
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            // When the file is larger than the window, the first line is probably cut, along with
            // any split UTF-8 sequence at the start, so text up to the first newline is dropped.
            if (total > maxBytes)
            {
                var nl = text.IndexOf('\n');
                if (nl >= 0 && nl + 1 < text.Length)
                    text = text.Substring(nl + 1);
            }

            return text;
        }
        catch
        {
            return string.Empty;
        }
    }
}
