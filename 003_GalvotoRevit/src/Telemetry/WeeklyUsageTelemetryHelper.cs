/*
 * Adds one run's counter deltas to a per-tool weekly usage file and sends pending weekly totals
 * through a caller-supplied flush. The state is loaded, any pending summary is flushed, the delta
 * is applied and saved, and a flush is tried again in case pending data exists after the delta.
 * Each successful flush clears pending and saves at once, and the optional checkpoint callback
 * reports flushes and the final counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Usage;

namespace Galvoto.Revit.Telemetry;

/// <summary>
/// Shared load/merge/persist/flush flow for weekly usage JSON sidecars.
/// </summary>
internal static class WeeklyUsageTelemetryHelper
{
    public static void Record(
        string fileName,
        string trailPrefix,
        string currentWeekStartUtc,
        IReadOnlyDictionary<string, long> delta,
        Func<WeeklyUsageStateDto, bool> tryFlushPending,
        Action<string, string>? trailCheckpoint = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name is required.", nameof(fileName));
        }

        if (string.IsNullOrWhiteSpace(currentWeekStartUtc))
        {
            throw new ArgumentException("Week start is required.", nameof(currentWeekStartUtc));
        }

        if (delta is null)
        {
            throw new ArgumentNullException(nameof(delta));
        }

        if (tryFlushPending is null)
        {
            throw new ArgumentNullException(nameof(tryFlushPending));
        }

        var state = WeeklyUsageJsonStore.LoadOrCreate(fileName, () => new WeeklyUsageStateDto());

        // Pending data left by an earlier failed send goes out before the new delta; if the flush
        // fails, pending stays and is saved with the delta.
        if (WeeklyUsageRollupEngine.HasPending(state) && tryFlushPending(state))
        {
            state = WeeklyUsageRollupEngine.ClearPending(state);
            // The cleared state is written right away, before the delta is applied and saved
            // again.
            WeeklyUsageJsonStore.Save(fileName, state);
            trailCheckpoint?.Invoke($"{trailPrefix}.UsageFlush", "pending-cleared");
        }

        state = WeeklyUsageRollupEngine.ApplyDelta(state, currentWeekStartUtc, delta);
        WeeklyUsageJsonStore.Save(fileName, state);

        if (WeeklyUsageRollupEngine.HasPending(state) && tryFlushPending(state))
        {
            state = WeeklyUsageRollupEngine.ClearPending(state);
            WeeklyUsageJsonStore.Save(fileName, state);
            trailCheckpoint?.Invoke($"{trailPrefix}.UsageFlush", "pending-cleared");
        }

        // Logs for example "week=… counters=a=2,b=5 pending=False" for counters {b:5, a:2}.
        trailCheckpoint?.Invoke(
            $"{trailPrefix}.Usage",
            $"week={state.WeekStartUtc} counters={FormatCounters(state.Counters)} pending={WeeklyUsageRollupEngine.HasPending(state)}");
    }

    public static IReadOnlyDictionary<string, object?> ToTelemetryData(WeeklyUsageStateDto state)
    {
        // Callers must check for pending data first; calling this without it throws.
        if (!WeeklyUsageRollupEngine.HasPending(state))
        {
            throw new InvalidOperationException("No pending usage summary to send.");
        }

        var data = new Dictionary<string, object?>
        {
            ["weekStartUtc"] = state.PendingWeekStartUtc
        };
        // Each pending counter becomes a top-level key next to the week start.
        foreach (var kvp in state.PendingCounters)
        {
            data[kvp.Key] = kvp.Value;
        }

        return data;
    }

    private static string FormatCounters(IReadOnlyDictionary<string, long> counters)
    {
        // An ordinal key sort keeps the line stable whatever the dictionary order; uppercase keys
        // sort before lowercase ones.
        return string.Join(",", counters.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => $"{pair.Key}={pair.Value}"));
    }
}
