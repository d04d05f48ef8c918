/*
 * Collects per-run performance data for an Auto-Tag run into a log file under the app data
 * directory. Arm raises the shared enabled flag, resets the named timing totals, opens the writer
 * and records a GC baseline. Disarm writes the sorted timer summary and the GC deltas, closes the
 * writer and lowers the flag. In between, callers time code with BeginTiming scopes or
 * RecordTiming, which add into one aggregate per name, and emit lines through Write, WriteLazy,
 * WritePipelineTiming or WriteFingerprint. One lock guards the shared state, and the writing and
 * recording methods do nothing while the flag is off.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Galvoto.Compute.Logging;

/// <summary>
/// Optional performance instrumentation for large Auto-Tag production logs. The owning toolbar
/// command arms this explicitly around one complete run; module Diagnostics does not schedule it.
/// </summary>
public static class AutoTagPerformanceDiagnosticsLogger
{
    /// <summary>
    /// Serializes access to the writer, the timing totals and the log file across threads.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// One running total per timer name, compared ordinally so names that differ only in case stay
    /// separate; only Arm clears it.
    /// </summary>
    private static readonly Dictionary<string, TimingAggregate> TimingAggregates = new(StringComparer.Ordinal);
    /// <summary>
    /// Open run log. It is null before Arm, after Disarm, or when Arm could not open the file; in
    /// that case Write appends to LogFilePath directly.
    /// </summary>
    private static StreamWriter? _writer;
    /// <summary>
    /// GC counters captured at Arm; Disarm subtracts them so the summary reports only what happened
    /// during the run.
    /// </summary>
    private static GcSnapshot _gcAtArm;

    /// <summary>
    /// Reads the shared option flag that Arm sets and Disarm clears; gated methods check it on
    /// every call.
    /// </summary>
    public static bool Enabled => LoggingOptions.EnableAutoTagPerformanceDiagnostics;

    /// <summary>Current run log path (empty until Arm). Persists after Disarm.</summary>
    public static string LogFilePath { get; private set; } = string.Empty;

    /// <summary>Enables and prepares the run log. The owning command must call this once per run.</summary>
    public static string Arm(string reason)
    {
        // The flag is raised before the lock so the ARM line written below passes Write's Enabled
        // check.
        LoggingOptions.EnableAutoTagPerformanceDiagnostics = true;
        lock (Gate)
        {
            // Each run starts with empty totals, so timings from an earlier run stay out of this
            // run's summary.
            TimingAggregates.Clear();
            try
            {
                // Closes any writer left open by an earlier Arm that was never disarmed.
                _writer?.Dispose();
                var dir = Path.Combine(TrailPaths.AppDataDirectory, "autotag-performance-runs");
                Directory.CreateDirectory(dir);
                // The name combines local time to the second with the process id, so two processes
                // armed in the same second get different files.
                LogFilePath = Path.Combine(
                    dir,
                    $"{DateTime.Now:yyyyMMdd-HHmmss}-pid{Environment.ProcessId}.log");
                // FileMode.Create truncates a file of the same name, and FileShare.ReadWrite lets
                // other readers open the log while the run writes to it.
                _writer = new StreamWriter(
                    new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                _writer.WriteLine($"=== Auto-Tag performance diagnostics armed {DateTime.Now:O} reason={reason} ===");
                _writer.Flush();
            }
            catch
            {
                // Any failure creating the directory or file leaves no writer, so later lines go
                // through Write's append fallback and the run continues.
                _writer = null;
            }
        }

        // The baseline is taken after the file setup, so the setup's own allocations are left out
        // of the GC summary.
        _gcAtArm = GcSnapshot.Take();
        Write("ARM reason=" + reason + " file=" + LogFilePath);
        return LogFilePath;
    }

    public static void Disarm()
    {
        // Returns early when not armed, so a second Disarm writes no duplicate summary.
        if (!Enabled) return;
        // The summary and GC lines are written while the writer is still open and the flag still
        // set; clearing the flag first would drop them.
        WritePlacementProfileSummary(
            header: "PLACEMENT_PROFILE_SUMMARY",
            timerTag: "PLACEMENT_TIMER");
        var now = GcSnapshot.Take();
        // Each count is a difference from the Arm baseline, e.g. gen0 12 at Arm and 20 now gives
        // gen0=8; heapMb is the current total, not a delta.
        Write($"GC_SUMMARY " +
              $"gen0={now.Gen0 - _gcAtArm.Gen0} gen1={now.Gen1 - _gcAtArm.Gen1} gen2={now.Gen2 - _gcAtArm.Gen2} " +
              $"pauseMs={(now.PauseMs < 0 ? "n/a" : (now.PauseMs - _gcAtArm.PauseMs).ToString("F0"))} " +
              $"allocatedMb={(now.AllocatedBytes - _gcAtArm.AllocatedBytes) / (1024.0 * 1024.0):F0} " +
              $"heapMb={GC.GetTotalMemory(false) / (1024.0 * 1024.0):F0}");
        Write("DISARM");
        lock (Gate)
        {
            // Errors on close are swallowed and the field is always reset, so a later Arm opens a
            // fresh writer.
            try { _writer?.Flush(); _writer?.Dispose(); }
            catch { }
            finally { _writer = null; }
        }
        LoggingOptions.EnableAutoTagPerformanceDiagnostics = false;
    }

    public static TimingScope BeginTiming(string name)
    {
        // Disabled or blank-named calls get the default scope, whose null name makes Dispose do
        // nothing, so callers can always wrap code in using.
        if (!Enabled || string.IsNullOrWhiteSpace(name)) return default;
        // The scope stores the start timestamp and this thread's allocation count; Dispose takes
        // both differences and records them under the name.
        return new TimingScope(name, Stopwatch.GetTimestamp(), AllocatedBytesOnThisThread());
    }

    public static void WritePipelineTiming(PipelineRunTiming timing, TimeSpan wallClock)
    {
        if (!Enabled) return;
        // Invariant culture keeps the decimal separator a period whatever the machine's locale.
        Write($"PIPELINE_TIMING totalMs={timing.Total.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture)} " +
              $"wallMs={wallClock.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture)} " +
              $"phases={timing.Phases.Count}");
        // One PHASE line per phase, in the order the timing lists them.
        foreach (var phase in timing.Phases)
        {
            Write($"PHASE name={phase.Kind} " +
                  $"elapsedMs={phase.Elapsed.TotalMilliseconds.ToString("F1", CultureInfo.InvariantCulture)}");
        }
    }

    /// <summary>
    /// Returns a text of process-wide GC counters for callers to embed in their own messages; it
    /// writes nothing and ignores the enabled flag.
    /// </summary>
    public static string RuntimeClock() =>
        "jitMs=n/a jitMethods=n/a " + // .NET Framework keeps no JIT counters.
        $"gcPauseMs={GC.GetTotalPauseDuration().TotalMilliseconds:F0} " +
        $"allocMb={GC.GetTotalAllocatedBytes(false) / (1024.0 * 1024.0):F0} " +
        $"gen0={GC.CollectionCount(0)} gen1={GC.CollectionCount(1)} gen2={GC.CollectionCount(2)}";

    /// <summary>Writes the per-stage totals accumulated since Arm into the run log.</summary>
    public static void WriteTimerSnapshot(string label) =>
        WritePlacementProfileSummary(
            header: "TIMER_SNAPSHOT label=" + label,
            timerTag: "SNAPSHOT_TIMER");

    /// <summary>
    /// Copies the totals under the lock and formats them outside it. Rows are sorted by total ticks
    /// descending, with ties broken by ordinal name.
    /// </summary>
    private static void WritePlacementProfileSummary(string header, string timerTag)
    {
        if (!Enabled) return;

        List<(string Name, long Calls, long Ticks, long MaxTicks, long AllocatedBytes)> timers;
        lock (Gate)
        {
            timers = TimingAggregates
                .Select(pair => (
                    Name: pair.Key,
                    pair.Value.Calls,
                    pair.Value.Ticks,
                    pair.Value.MaxTicks,
                    pair.Value.AllocatedBytes))
                .OrderByDescending(timer => timer.Ticks)
                .ThenBy(timer => timer.Name, StringComparer.Ordinal)
                .ToList();
        }

        Write($"{header} timers={timers.Count}");
        foreach (var timer in timers)
        {
            // For example, if Stopwatch.Frequency is 10,000,000, then 300,000 total ticks over 4
            // calls gives totalMs 30.00 and avgMs 7.500.
            var totalMs = TicksToMilliseconds(timer.Ticks);
            var avgMs = timer.Calls == 0 ? 0 : totalMs / timer.Calls;
            var maxMs = TicksToMilliseconds(timer.MaxTicks);
            Write($"{timerTag} " +
                  $"name={timer.Name} calls={timer.Calls} " +
                  $"totalMs={totalMs.ToString("F2", CultureInfo.InvariantCulture)} " +
                  $"avgMs={avgMs.ToString("F3", CultureInfo.InvariantCulture)} " +
                  $"maxMs={maxMs.ToString("F2", CultureInfo.InvariantCulture)} " +
                  $"allocMb={(timer.AllocatedBytes / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture)}");
        }
    }

    /// <summary>
    /// Entry point for callers that measure ticks themselves; no allocation figure is supplied, so
    /// names recorded only this way show allocMb 0.0.
    /// </summary>
    public static void RecordTiming(string name, long elapsedTicks) =>
        RecordTiming(name, elapsedTicks, allocatedBytes: 0);

    private static void RecordTiming(string name, long elapsedTicks, long allocatedBytes)
    {
        // Negative elapsed values are discarded rather than lowering the totals.
        if (!Enabled || string.IsNullOrWhiteSpace(name) || elapsedTicks < 0) return;
        lock (Gate)
        {
            // The first record for a name creates its aggregate, so every stored aggregate has at
            // least one call.
            if (!TimingAggregates.TryGetValue(name, out var aggregate))
            {
                aggregate = new TimingAggregate();
                TimingAggregates.Add(name, aggregate);
            }

            aggregate.Calls++;
            aggregate.Ticks += elapsedTicks;
            // MaxTicks keeps the single slowest call, which feeds the maxMs column.
            aggregate.MaxTicks = Math.Max(aggregate.MaxTicks, elapsedTicks);
            aggregate.AllocatedBytes += allocatedBytes;
        }
    }

    /// <summary>
    /// Counts only the calling thread's allocations, so work that a timed scope hands to other
    /// threads is not included.
    /// </summary>
    private static long AllocatedBytesOnThisThread() => GC.GetAllocatedBytesForCurrentThread();

    /// <summary>
    /// These are Stopwatch timestamp ticks, not TimeSpan ticks, which is why the divisor is
    /// Stopwatch.Frequency.
    /// </summary>
    private static double TicksToMilliseconds(long ticks) =>
        ticks * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Writes the full fingerprint input set to a sidecar file next to the run log and
    /// records the digest.
    /// </summary>
    public static void WriteFingerprint(
        string logKind,
        string sidecarExtension,
        string hash,
        IReadOnlyList<string> lines)
    {
        if (!Enabled) return;
        // The sidecar keeps the run log's name with a new extension, e.g. run.log with .txt gives
        // run.txt; the hash comes from the caller and is only recorded here.
        var sidecarPath = Path.ChangeExtension(LogFilePath, sidecarExtension);
        // If the sidecar cannot be written, the log line reports file=unwritten instead of
        // throwing.
        try { File.WriteAllLines(sidecarPath, lines); }
        catch { sidecarPath = "unwritten"; }
        Write($"{logKind} hash={hash} lines={lines.Count} file={sidecarPath}");
    }

    public static void WriteLazy(Func<string> messageFactory)
    {
        // The factory runs only when armed, so callers skip building costly messages on disabled
        // runs.
        if (!Enabled) return;
        Write(messageFactory());
    }

    public static void Write(string message)
    {
        if (!Enabled) return;

        // Each line is flushed at once, so the log is complete up to the last line written; I/O
        // errors are swallowed so logging does not interrupt the run.
        lock (Gate)
        {
            try
            {
                if (_writer is null)
                {
                    // Without an open writer, append directly to the log file.
                    Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:HH:mm:ss.fff} [AutoTagPerformance] {message}{Environment.NewLine}");
                }
                else
                {
                    _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [AutoTagPerformance] {message}");
                    _writer.Flush();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Whole-process GC counters; allocation uses the non-precise total, which is cheaper but
    /// approximate.
    /// </summary>
    private readonly record struct GcSnapshot(int Gen0, int Gen1, int Gen2, double PauseMs, long AllocatedBytes)
    {
        public static GcSnapshot Take() => new(
            GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
            GC.GetTotalPauseDuration().TotalMilliseconds, GC.GetTotalAllocatedBytes(precise: false));
    }

    /// <summary>
    /// A struct, so beginning a scope puts nothing on the heap; its default value has a null name
    /// and records nothing.
    /// </summary>
    public readonly struct TimingScope : IDisposable
    {
        private readonly string? _name;
        private readonly long _startTimestamp;
        private readonly long _startAllocatedBytes;

        internal TimingScope(string name, long startTimestamp, long startAllocatedBytes)
        {
            _name = name;
            _startTimestamp = startTimestamp;
            _startAllocatedBytes = startAllocatedBytes;
        }

        public void Dispose()
        {
            if (_name is null) return;
            RecordTiming(
                _name,
                Stopwatch.GetTimestamp() - _startTimestamp,
                AllocatedBytesOnThisThread() - _startAllocatedBytes);
        }
    }

    /// <summary>
    /// Mutable totals for one timer name, changed in RecordTiming and read for summaries, both
    /// under Gate.
    /// </summary>
    private sealed class TimingAggregate
    {
        public long Calls { get; set; }
        public long Ticks { get; set; }
        public long MaxTicks { get; set; }
        public long AllocatedBytes { get; set; }
    }
}
