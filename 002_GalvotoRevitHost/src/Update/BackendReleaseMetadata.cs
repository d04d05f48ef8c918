namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Describes a backend release available through the website command-pack contract.
/// </summary>
/// <param name="Version">Semantic version number for the release (e.g. "1.4.0").</param>
/// <param name="Sha256Checksum">Expected SHA-256 hex digest of the release ZIP.</param>
/// <param name="DownloadUrl">HTTPS URL from which the release ZIP can be downloaded.</param>
/// <param name="ReleaseNotes">Short human-readable summary of the release. Null when unavailable.</param>
internal sealed record BackendReleaseMetadata(
    string Version,
    string Sha256Checksum,
    string DownloadUrl,
    string? ReleaseNotes);
