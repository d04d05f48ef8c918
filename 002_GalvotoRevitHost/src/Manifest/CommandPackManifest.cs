using System.Collections.Generic;

namespace Galvoto.Revit.Host.Manifest;

/// <summary>
/// commands-manifest.json. Panels may come back null from JSON; the validator reports it.
/// </summary>
public sealed record CommandPackManifest(
    string Version,
    string CommandAssemblyName,
    IReadOnlyList<ManifestPanel> Panels);
