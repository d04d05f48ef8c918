namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Carries the result of a successful check-for-update call.
/// Returned from <see cref="UpdateService.CheckForUpdateAsync"/> when the
/// website command-pack contract reports a newer release than the installed one.
/// Null is returned when the pack is already current.
/// </summary>
/// <param name="Version">Semantic version number of the available update (e.g. "1.4.0").</param>
/// <param name="Sha256Checksum">Expected SHA-256 hex digest of the update ZIP.</param>
/// <param name="DownloadUrl">Backend HTTPS URL from which the update ZIP can be downloaded.</param>
/// <param name="ReleaseNotes">Short human-readable summary of what changed. Null when not provided.</param>
public sealed record UpdateInfo(
    string Version,
    string Sha256Checksum,
    string DownloadUrl,
    string? ReleaseNotes);
