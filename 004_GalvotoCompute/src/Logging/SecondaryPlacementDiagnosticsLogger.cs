/*
 * Records secondary placement diagnostics, per-name timers and counters to one fixed file while
 * armed. Arm clears the aggregates, truncates the file and turns on the shared flag. BeginTiming
 * hands out a TimingScope; disposing it adds the elapsed time here and also in
 * AutoTagPerformanceDiagnosticsLogger. Disarm writes the summary of all timers and counters,
 * closes the writer and clears the flag, so Arm and Disarm bracket one profiling window. Gate
 * guards the writer and both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Galvoto.Compute.Logging;

public static class SecondaryPlacementDiagnosticsLogger
{
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    /// <summary>
    /// Maps each timer name to its call count, total ticks and longest single call. Names are
    /// compared ordinally.
    /// </summary>
    private static readonly Dictionary<string, TimingAggregate> TimingAggregates = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> Counters = new(StringComparer.Ordinal);

    public static string LogFilePath { get; } = Path.Combine(
        TrailPaths.AppDataDirectory,
        "secondary-placement-debug.log");

    public static bool Enabled => LoggingOptions.EnableSecondaryPlacementDiagnostics;

    public static string Arm(string reason)
    {
        LoggingOptions.EnableSecondaryPlacementDiagnostics = true;
        lock (Gate)
        {
            // Clearing here means each armed window reports only what happened since this Arm.
            TimingAggregates.Clear();
            Counters.Clear();
            try
            {
                _writer?.Dispose();
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                _writer = new StreamWriter(new FileStream(
                    LogFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.ReadWrite));
                _writer.WriteLine($"=== Secondary placement diagnostics armed {DateTime.Now:O} reason={reason} ===");
                _writer.Flush();
            }
            catch
            {
                _writer = null;
            }
        }

        // Written after the lock is released, because Write takes Gate itself. If the file could
        // not be opened, this line goes through Write's append fallback.
        Write("ARM reason=" + reason + " file=" + LogFilePath);
        return LogFilePath;
    }

    public static void Disarm()
    {
        if (!Enabled) return;
        // The summary has to be written while Enabled is still true and the writer is still open.
        WriteProfileSummary();
        Write("DISARM");
        lock (Gate)
        {
            try
            {
                _writer?.Flush();
                _writer?.Dispose();
            }
            catch
            {
            }
            finally
            {
                // The writer is cleared in finally even when flushing or disposal throws, so later
                // Arm calls start from a clean state.
                _writer = null;
            }
        }

        LoggingOptions.EnableSecondaryPlacementDiagnostics = false;
    }

    public static TimingScope BeginTiming(string name)
    {
        // A timing scope starts if either logger is enabled. A blank name, or both loggers off,
        // returns the default scope, whose name is null and whose Dispose does nothing.
        if ((!Enabled && !AutoTagPerformanceDiagnosticsLogger.Enabled) || string.IsNullOrWhiteSpace(name))
            return default;
        return new TimingScope(name, Stopwatch.GetTimestamp());
    }

    public static void IncrementCounter(string name, long amount = 1)
    {
        // A zero amount is ignored. Negative amounts are accepted and lower the counter.
        if (!Enabled || string.IsNullOrWhiteSpace(name) || amount == 0) return;
        lock (Gate)
        {
            if (Counters.TryGetValue(name, out var value))
                Counters[name] = value + amount;
            else
                Counters[name] = amount;
        }
    }

    public static void WriteProfileSummary()
    {
        if (!Enabled) return;
        List<(string Name, long Calls, long Ticks, long MaxTicks)> timers;
        List<(string Name, long Value)> counters;
        // Copies both dictionaries under the lock and writes outside it, because each Write takes
        // Gate again.
        lock (Gate)
        {
            // Timers are sorted by total ticks, largest first; ties are sorted by name.
            timers = TimingAggregates
                .Select(pair => (Name: pair.Key, pair.Value.Calls, pair.Value.Ticks, pair.Value.MaxTicks))
                .OrderByDescending(timer => timer.Ticks)
                .ThenBy(timer => timer.Name, StringComparer.Ordinal)
                .ToList();
            counters = Counters
                .Select(pair => (pair.Key, pair.Value))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ToList();
        }

        Write($"PROFILE_SUMMARY timers={timers.Count} counters={counters.Count}");
        foreach (var timer in timers)
        {
            var totalMs = TicksToMilliseconds(timer.Ticks);
            // The average is the total divided by calls; for example, 3 calls totalling 30 ms give
            // avgMs=10.000.
            var avgMs = timer.Calls == 0 ? 0d : totalMs / timer.Calls;
            var maxMs = TicksToMilliseconds(timer.MaxTicks);
            Write(
                $"PROFILE_TIMER name={timer.Name} calls={timer.Calls} " +
                $"totalMs={totalMs:F2} avgMs={avgMs:F3} maxMs={maxMs:F2}");
        }
        foreach (var counter in counters)
        {
            Write($"PROFILE_COUNTER name={counter.Name} value={counter.Value}");
        }
    }

    public static void Write(string message)
    {
        if (!Enabled) return;
        var line = "[SecondaryPlacement] " + message;
        lock (Gate)
        {
            try
            {
                // A missing writer, for instance after Arm failed to open the file, falls back to
                // opening and appending to the file for every line.
                if (_writer is null)
                {
                    Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
                    return;
                }

                // This line is not flushed here. It reaches disk when the writer's buffer fills or
                // when Disarm flushes.
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
            }
            catch
            {
            }
        }
    }

    private static void RecordTiming(string name, long elapsedTicks)
    {
        // Returns early while this logger is off. The scope may still be live because only the
        // AutoTag logger enabled it.
        if (!Enabled) return;
        lock (Gate)
        {
            if (!TimingAggregates.TryGetValue(name, out var aggregate))
            {
                aggregate = new TimingAggregate();
                TimingAggregates.Add(name, aggregate);
            }

            aggregate.Calls++;
            aggregate.Ticks += elapsedTicks;
            aggregate.MaxTicks = Math.Max(aggregate.MaxTicks, elapsedTicks);
        }
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds using the timer frequency. At a frequency of
    /// 10,000,000, 25,000 ticks give 2.5 ms.
    /// </summary>
    private static double TicksToMilliseconds(long ticks) =>
        ticks * 1000.0 / Stopwatch.Frequency;

    public static void WriteLazy(Func<string> messageFactory)
    {
        if (!Enabled) return;
        Write(messageFactory());
    }

    private sealed class TimingAggregate
    {
        public long Calls { get; set; }
        public long Ticks { get; set; }
        public long MaxTicks { get; set; }
    }

    public readonly struct TimingScope : IDisposable
    {
        private readonly string? _name;
        private readonly long _startTimestamp;

        internal TimingScope(string name, long startTimestamp)
        {
            _name = name;
            _startTimestamp = startTimestamp;
        }

        /// <summary>
        /// A default-constructed scope has a null name, so disposing it records nothing in either
        /// logger.
        /// </summary>
        public void Dispose()
        {
            if (_name is null) return;
            var elapsed = Stopwatch.GetTimestamp() - _startTimestamp;
            RecordTiming(_name, elapsed);
            AutoTagPerformanceDiagnosticsLogger.RecordTiming(_name, elapsed);
        }
    }
}
