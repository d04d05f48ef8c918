/*
 * Loads a command pack's manifest and version files from disk and turns them into the manifest and
 * version records. Each method checks that the file exists, reads the whole text, deserializes it
 * through HostJson, and logs before and after. A missing file raises FileNotFoundException with
 * the path. Any deserialization failure is rethrown as the exception HostJson.CreateParseException
 * builds, with the file path in its message.
 */
using System.IO;

namespace Galvoto.Revit.Host.Manifest;

public sealed class CommandPackManifestReader
{
    public CommandPackManifest Read(string manifestFilePath)
    {
        DiagnosticLogger.Log($"CommandPackManifestReader.Read: path={manifestFilePath}");

        if (!File.Exists(manifestFilePath))
        {
            throw new System.IO.FileNotFoundException(
                "Command pack manifest not found. Ensure the active command pack contains commands-manifest.json.",
                manifestFilePath);
        }

        var json = File.ReadAllText(manifestFilePath);

        CommandPackManifest manifest;
        // The filter lets a FileNotFoundException pass through unchanged, while any other failure
        // here is wrapped with the path.
        try
        {
            manifest = HostJson.Deserialize<CommandPackManifest>(json);
        }
        catch (System.Exception ex) when (ex is not System.IO.FileNotFoundException)
        {
            throw HostJson.CreateParseException(
                $"Manifest file '{manifestFilePath}' is not valid JSON or does not match the manifest schema.",
                ex);
        }

        // Panels may be null at this point, so the count logs as 0; the manifest is returned
        // unvalidated.
        DiagnosticLogger.Log($"CommandPackManifestReader.Read: version={manifest.Version}, commandAssembly={manifest.CommandAssemblyName}, panels={manifest.Panels?.Count ?? 0}");
        return manifest;
    }

    /// <summary>
    /// Same missing-file and parse-failure handling as Read, applied to version.json.
    /// </summary>
    public CommandPackVersion ReadVersion(string versionFilePath)
    {
        DiagnosticLogger.Log($"CommandPackManifestReader.ReadVersion: path={versionFilePath}");

        if (!File.Exists(versionFilePath))
        {
            throw new System.IO.FileNotFoundException(
                "Command pack version file not found. Ensure the active command pack contains version.json.",
                versionFilePath);
        }

        var json = File.ReadAllText(versionFilePath);

        CommandPackVersion version;
        try
        {
            version = HostJson.Deserialize<CommandPackVersion>(json);
        }
        catch (System.Exception ex) when (ex is not System.IO.FileNotFoundException)
        {
            throw HostJson.CreateParseException(
                $"Version file '{versionFilePath}' is not valid JSON or does not match the version schema.",
                ex);
        }

        DiagnosticLogger.Log($"CommandPackManifestReader.ReadVersion: version={version.Version}");
        return version;
    }
}
