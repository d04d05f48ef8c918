// Part of the Revit stand-in: reads .addin manifests as Revit does.
using System.Xml.Linq;

namespace RevitStandIn;

/// <summary>
/// Turns each AddIn element of a manifest, or of a folder's manifests in name order, into an entry.
/// Only Type, Assembly and FullClassName are checked here, while Revit also requires VendorId,
/// which this stub never reads.
/// </summary>
internal sealed record AddinEntry(string Type, string Name, string AssemblyPath, string FullClassName, string? AddInId);

internal static class AddinManifest
{
    /// <summary>A .addin file, or every .addin file of a folder.</summary>
    public static IReadOnlyList<AddinEntry> Read(string path)
    {
        var files = Directory.Exists(path)
            ? Directory.GetFiles(path, "*.addin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray()
            : new[] { path };
        return files.SelectMany(ReadFile).ToList();
    }

    private static IEnumerable<AddinEntry> ReadFile(string file)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(file))!;
        var root = XDocument.Load(file).Root ?? throw new InvalidDataException($"{file}: empty manifest.");
        foreach (var addin in root.Elements("AddIn"))
        {
            var type = (string?)addin.Attribute("Type") ?? throw new InvalidDataException($"{file}: AddIn without Type.");
            var assembly = Value(addin, "Assembly") ?? throw new InvalidDataException($"{file}: AddIn without Assembly.");
            var className = Value(addin, "FullClassName") ?? throw new InvalidDataException($"{file}: AddIn without FullClassName.");
            // A relative assembly path is relative to the manifest's folder.
            var assemblyPath = Path.IsPathRooted(assembly) ? assembly : Path.Combine(folder, assembly);
            yield return new AddinEntry(
                type,
                Value(addin, "Name") ?? Value(addin, "Text") ?? className,
                assemblyPath,
                className,
                Value(addin, "AddInId") ?? Value(addin, "ClientId"));
        }
    }

    private static string? Value(XElement addin, string name) =>
        addin.Element(name)?.Value.Trim() is { Length: > 0 } value ? value : null;
}
