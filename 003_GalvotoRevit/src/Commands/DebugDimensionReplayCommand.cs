/*
 * Finds the newest dimension-run JSON report and rebuilds the planner input from its "input"
 * property. It then runs DimensionLayoutPlanner.Plan twice on that input. For each run it logs the
 * elapsed time, the garbage collections in each generation, the count of placed choices and the
 * stage timings. Before the runs it logs a single environment line covering debugger and
 * JIT-optimizer state, assembly location, GC mode and heap size, profiler and JIT environment
 * variables, and the time taken by a fixed arithmetic loop and an allocation loop.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Dimensioning;

namespace Galvoto.Revit.Commands;

/// <summary>Replays the planner on the last saved run snapshot (outside Revit cadence chatter),
/// twice, reporting GC/allocation deltas — a pure reproduction of the Revit-side minute.</summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class DebugDimensionReplayCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // Files are ordered by last write time and the last one is taken; a missing folder or no
        // matching files ends in Result.Failed with a message.
        FileInfo? last = !Directory.Exists(DimensionRunReport.Folder) ? null
            : new DirectoryInfo(DimensionRunReport.Folder).GetFiles("dimension-run-*.json")
            .OrderBy(f => f.LastWriteTimeUtc).LastOrDefault();
        if (last == null) { message = "No run report saved yet."; return Result.Failed; }

        // Web defaults give case-insensitive, camelCase property names, and the converter lets
        // enums be read from their string names.
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        json.Converters.Add(new JsonStringEnumConverter());
        // GetProperty throws if the report has no "input" member; the null-forgiving Deserialize
        // assumes that member is not JSON null.
        using var document = JsonDocument.Parse(File.ReadAllBytes(last.FullName));
        DimensionLayoutSnapshot snapshot = JsonSerializer.Deserialize<DimensionLayoutSnapshot>(
            document.RootElement.GetProperty("input"), json)!;

        Trail.Checkpoint("AutoDimension.ReplayEnv", Environment());
        for (int run = 1; run <= 2; run++)
        {
            // Counts are captured before each run, so the logged differences are the collections
            // that happened during that Plan call.
            int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            DimensionLayoutResult result = DimensionLayoutPlanner.Plan(snapshot.ToInput(null));
            Trail.Checkpoint("AutoDimension.Replay", $"{last.Name} run={run} ms={sw.ElapsedMilliseconds} gc={GC.CollectionCount(0) - gc0}/{GC.CollectionCount(1) - gc1}/{GC.CollectionCount(2) - gc2} placed={result.Solution.Joint.Choices.Count} {result.StageMs}");
        }
        return Result.Succeeded;
    }

    /// <summary>
    /// An unset variable prints as "-", so empty and missing values can be told apart in the log.
    /// </summary>
    internal static string EnvironmentVariable(string name) => System.Environment.GetEnvironmentVariable(name) ?? "-";

    private static string Environment()
    {
        var assembly = typeof(DimensionLayoutPlanner).Assembly;
        var debuggable = (System.Diagnostics.DebuggableAttribute?)Attribute.GetCustomAttribute(assembly, typeof(System.Diagnostics.DebuggableAttribute));
        // A direct JIT benchmark: identical float math, timed now.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double acc = 0;
        // Runs 49,999,999 iterations of square root and division, giving a CPU-bound timing that
        // can be compared across sessions.
        for (int i = 1; i < 50_000_000; i++) acc += System.Math.Sqrt(i) / i;
        long loop = sw.ElapsedMilliseconds;
        sw.Restart();
        object? keep = null;
        // Each iteration allocates a four-double array and overwrites keep, so only the last array
        // stays reachable.
        for (int i = 0; i < 5_000_000; i++) keep = new double[4];
        long alloc = sw.ElapsedMilliseconds;
        // The final term reads acc and keep so both loops' results are used; it is empty when acc
        // is positive and keep is set. heapMB is the byte count divided by 1,048,576 using integer
        // division.
        return $"debugger={System.Diagnostics.Debugger.IsAttached} jitOptimizerDisabled={debuggable?.IsJITOptimizerDisabled} location='{assembly.Location}' "
            + $"serverGC={System.Runtime.GCSettings.IsServerGC} latency={System.Runtime.GCSettings.LatencyMode} heapMB={System.GC.GetTotalMemory(false) / 1048576} "
            + $"profiler={EnvironmentVariable("COR_ENABLE_PROFILING")}/{EnvironmentVariable("COR_PROFILER")} jitMinOpts={EnvironmentVariable("COMPlus_JITMinOpts")} "
            + $"loopMs={loop} allocMs={alloc} {(acc > 0 && keep != null ? "" : "?")}";
    }
}
