/*
 * Test helpers that create a fresh, randomly named folder under the temp directory, build manifest
 * records in memory, and write a pack folder to disk. The in-memory manifest and the written
 * commands-manifest.json both name the same command assembly and the same AutoTag command class,
 * so validator and loader tests work on the same shape.
 */
using System.IO;
using Galvoto.Revit.Host.Manifest;

namespace Galvoto.Host.Tests;

/// <summary>Writes pack folders and manifests for the tests.</summary>
internal static class TestPack
{
    public static string NewDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "galvoto-host-tests", Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Text and tooltip come from the id, so Button("S1") gets text S1 and tooltip "S1 tip".
    /// </summary>
    public static ManifestButton Button(string id, string commandClassName = "Galvoto.Revit.Commands.AutoTagCommand") =>
        new(id, id, id + " tip", null, commandClassName);

    public static CommandPackManifest Manifest(params ManifestPanel[] panels) =>
        new("1.4.0", "Galvoto.Revit.dll", panels);

    public static ManifestPanel Panel(string id, params ManifestButton[] buttons) => new(id, id, buttons);

    /// <summary>A pack folder with manifest, version.json and the named files (empty).</summary>
    public static void Write(string dir, string manifestVersion, string fileVersion, params string[] files)
    {
        File.WriteAllText(Path.Combine(dir, "commands-manifest.json"),
            "{\"version\":\"" + manifestVersion + "\",\"commandAssemblyName\":\"Galvoto.Revit.dll\"," +
            "\"panels\":[{\"id\":\"Main\",\"title\":\"Main\",\"buttons\":[{\"id\":\"AutoTag\",\"text\":\"Auto Tag\"," +
            "\"toolTip\":\"Tags\",\"commandClassName\":\"Galvoto.Revit.Commands.AutoTagCommand\"}]}]}");
        File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"" + fileVersion + "\"}");
        // Each listed file is written with zero bytes, so presence checks pass while none of them
        // holds a loadable assembly.
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(dir, file), new byte[0]);
    }
}
