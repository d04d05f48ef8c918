using System.Text.Json;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Playground;
using Galvoto.Compute.Topology.PipeGrouping;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Writes the pipe debug captures as JSON under %APPDATA%\Galvoto\pipe-playground for replay outside
/// Revit. Write returns the file path, or null when writing failed (logged).
/// </summary>
internal static class PipePlaygroundDump
{
    public static string? Write(PipePlaygroundExport export) => PipePlaygroundFiles.Write("grouping", export.Name, export);
}

internal static class PipeRunSceneDump
{
    public static string? Write(PipeRunScene scene) => PipePlaygroundFiles.Write("runs", scene.Name, scene);
}

internal static class PipePlaygroundFiles
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Galvoto", "pipe-playground");

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string? Write<T>(string kind, string name, T value)
    {
        try
        {
            var safeName = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var path = Path.Combine(Folder, $"{kind}-{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            Directory.CreateDirectory(Folder);
            File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or JsonException)
        {
            Logger.Warn($"Pipe playground capture ({kind}) failed: {ex.Message}");
            return null;
        }
    }
}
