/*
 * Checks backend release metadata and compares plain dotted numeric versions before an update is
 * offered. Validate checks the version, download URL and checksum shape, IsNewerVersion orders two
 * versions, and EnsureHotReloadCompatible rejects a major version change. All three parse versions
 * through ParseVersionParts and report every problem as an UpdateCheckException.
 */
using System.Text.RegularExpressions;

namespace Galvoto.Revit.Host.Update;

internal static class UpdateReleaseMetadata
{
    /// <summary>
    /// Matches exactly 64 hex characters in either case, the length of a hex-written SHA-256
    /// digest.
    /// </summary>
    private static readonly Regex Sha256Regex = new(
        @"^[a-fA-F0-9]{64}$",
        RegexOptions.Compiled);

    public static void Validate(BackendReleaseMetadata release)
    {
        // The parsed parts are discarded; the call is made only so that a malformed version
        // throws.
        ParseVersionParts(release.Version, "backend release");

        if (string.IsNullOrWhiteSpace(release.DownloadUrl))
        {
            throw new UpdateCheckException(
                "CheckForUpdate: backend release downloadUrl is missing.", false);
        }

        if (string.IsNullOrWhiteSpace(release.Sha256Checksum)
            || !Sha256Regex.IsMatch(release.Sha256Checksum))
        {
            throw new UpdateCheckException(
                "CheckForUpdate: backend release sha256Checksum is missing or invalid.", false);
        }
    }

    public static bool IsNewerVersion(string candidate, string current)
    {
        var candidateParts = ParseVersionParts(candidate, "candidate");
        var currentParts = ParseVersionParts(current, "current");

        // Missing trailing parts count as zero, so "1.2" equals "1.2.0". For "1.10" against "1.9",
        // 10 > 9 returns true, where a string comparison would say the opposite.
        var maxLength = Math.Max(candidateParts.Length, currentParts.Length);
        for (var i = 0; i < maxLength; i++)
        {
            var candidateValue = i < candidateParts.Length ? candidateParts[i] : 0;
            var currentValue = i < currentParts.Length ? currentParts[i] : 0;

            if (candidateValue > currentValue)
                return true;
            if (candidateValue < currentValue)
                return false;
        }

        // Equal versions are not newer, so a release matching the installed version offers no
        // update.
        return false;
    }

    /// <summary>
    /// Confirms that the candidate backend release can be hot-reloaded into the
    /// already-running Host. A major version change means the Host itself must
    /// change, so that must go through an installer update rather than Check for Update.
    /// </summary>
    public static void EnsureHotReloadCompatible(string candidate, string current)
    {
        var candidateParts = ParseVersionParts(candidate, "candidate");
        var currentParts = ParseVersionParts(current, "current");
        // A non-empty string always splits into at least one part, so index 0 exists here.
        if (candidateParts[0] != currentParts[0])
        {
            throw new UpdateCheckException(
                $"CheckForUpdate: backend release major version {candidateParts[0]} requires an " +
                $"installer update; the running Host supports major version {currentParts[0]} " +
                "hot-reloads only.", false);
        }
    }

    private static int[] ParseVersionParts(string version, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            throw new UpdateCheckException(
                $"CheckForUpdate: {fieldName} version is missing.", false);
        }

        var parts = version.Split('.');
        if (parts.Length == 0)
        {
            throw new UpdateCheckException(
                $"CheckForUpdate: {fieldName} version '{version}' is invalid.", false);
        }

        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Rejects empty segments such as "1..2", suffixes such as "1.2.3-beta", and negative
            // parts such as "-1".
            if (!int.TryParse(parts[i], out var number) || number < 0)
            {
                throw new UpdateCheckException(
                    $"CheckForUpdate: {fieldName} version '{version}' is invalid. " +
                    "Expected plain numeric semver like '1.2.3'.", false);
            }
            numbers[i] = number;
        }

        return numbers;
    }
}
