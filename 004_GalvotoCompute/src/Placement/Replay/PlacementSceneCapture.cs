using Galvoto.Compute.Logging;

namespace Galvoto.Compute.Placement.Replay;

/// <summary>Writes <see cref="PlacementScene"/> captures when placement diagnostics are armed. I/O failures never surface to Revit.</summary>
public static class PlacementSceneCapture
{
    public const string SceneExtension = ".placement-scene.json.gz";

    /// <summary>Writes the orchestrator's frozen inputs beside the performance log. No-op unless diagnostics are enabled.</summary>
    public static void WriteIfArmed(PlacementScene scene)
    {
        if (!AutoTagPerformanceDiagnosticsLogger.Enabled) return;

        // ChangeExtension replaces only the last extension, e.g. "autotag.log" becomes
        // "autotag.placement-scene.json.gz".
        var path = Path.ChangeExtension(AutoTagPerformanceDiagnosticsLogger.LogFilePath, SceneExtension);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            PlacementSceneFile.Write(scene, path);
            // sizeKb truncates, so 1536 bytes logs as 1.
            AutoTagPerformanceDiagnosticsLogger.Write($"PLACEMENT_SCENE file={path} sizeKb={new FileInfo(path).Length / 1024} ms={stopwatch.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            // Quotes and newlines are replaced so the message stays inside its quoted field on one
            // log line; every exception is caught here.
            AutoTagPerformanceDiagnosticsLogger.Write($"PLACEMENT_SCENE_ERROR message=\"{ex.GetType().Name}: {ex.Message.Replace('"', '\'').Replace('\n', ' ')}\"");
        }
    }

    /// <summary>Logs the fingerprint of the orchestrator output, computed only when diagnostics are written.</summary>
    public static void WriteOutputFingerprint(PlacementOrchestratorOutput output)
    {
        // The lambda defers hashing the whole output until the logger actually writes.
        AutoTagPerformanceDiagnosticsLogger.WriteLazy(() => "ORCHESTRATOR_FINGERPRINT hash=" + PlacementScene.FingerprintOf(output).Hash);
    }
}
