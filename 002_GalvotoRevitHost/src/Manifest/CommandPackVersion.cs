/*
 * Version string from version.json, which must match the manifest's version.
 */
namespace Galvoto.Revit.Host.Manifest;

public sealed record CommandPackVersion(string Version);
