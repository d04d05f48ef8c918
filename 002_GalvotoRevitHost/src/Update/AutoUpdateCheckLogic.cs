/*
 * Builds the update-available dialog text, decides whether an update result still applies to the
 * live install, and runs one silent version check through injected delegates. TryCheckAsync reads
 * the installed version and passes it to the supplied check function. It wraps a non-null result
 * in an AutoUpdateNotification that records both the checked and the available version.
 * Up-to-date, missing-version, cancelled and failed checks all return null with a log line.
 * IsNotificationStillValid later compares a stored notification with a freshly read version, so a
 * result checked against an older install can be dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Revit.Host.Update;

/// <summary>Silent auto-check orchestration and copy/validation helpers (Revit-agnostic for tests).</summary>
internal static class AutoUpdateCheckLogic
{
    /// <summary>Main TaskDialog.MainInstruction text.</summary>
    public static string BuildUpdateAvailableMainInstruction(string currentVersion, string availableVersion)
    {
        // Both versions are required and trimmed, so " 1.2 " and "1.2" render the same; a blank
        // value throws instead of producing a sentence with an empty version.
        if (string.IsNullOrWhiteSpace(currentVersion))
        {
            throw new ArgumentException("Current version must not be null or empty.", nameof(currentVersion));
        }

        if (string.IsNullOrWhiteSpace(availableVersion))
        {
            throw new ArgumentException("Available version must not be null or empty.", nameof(availableVersion));
        }

        return $"Version {availableVersion.Trim()} is available (you have {currentVersion.Trim()}).";
    }

    /// <summary>Two-paragraph body. Exact spacing: blank line between Available|Message.</summary>
    public static string BuildUpdateAvailableMessage(
        string currentVersion,
        string availableVersion,
        string? releaseNotes = null)
    {
        // Both versions are validated inside the instruction builder, so this throws the same
        // ArgumentException. For ("1.0", "1.1", null) the result is "Version 1.1 is available (you
        // have 1.0).", a blank line, then the two-line save warning.
        var instruction = BuildUpdateAvailableMainInstruction(currentVersion, availableVersion);
        return $"{instruction}\n\n{BuildUpdateAvailableMainContent(releaseNotes)}";
    }

    /// <summary>Shared optional release line + save/safety warning (console + Ribbon dialogs).</summary>
    public static string BuildUpdateAvailableMainContent(string? releaseNotes = null)
    {
        // Blank or whitespace-only notes count as absent and leave only the save warning;
        // otherwise the trimmed notes come first, followed by a blank line.
        if (string.IsNullOrWhiteSpace(releaseNotes))
        {
            return "Please save your project before updating. Revit does not autosave.\n" +
                   "Updates are designed to be safe. Your progress won't be lost.";
        }

        return $"{releaseNotes.Trim()}\n\n" +
               "Please save your project before updating. Revit does not autosave.\n" +
               "Updates are designed to be safe. Your progress won't be lost.";
    }

    /// <summary>True when the manifest still advertises a newer pack than the live install.</summary>
    public static bool IsPreconfirmedUpdateStillValid(string? availableVersion, string? liveCurrentVersion)
    {
        // With either version missing there is nothing to compare, so the result is false rather
        // than an exception.
        if (string.IsNullOrWhiteSpace(availableVersion) || string.IsNullOrWhiteSpace(liveCurrentVersion))
        {
            return false;
        }

        // Any exception from the comparison, such as one for an unparsable version string, is
        // turned into false so the update is not surfaced.
        try
        {
            return UpdateReleaseMetadata.IsNewerVersion(
                availableVersion.Trim(),
                liveCurrentVersion.Trim());
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True when a silent-check result is still safe to surface: same live install as when checked,
    /// and the manifest still advertises a newer pack than that install.
    /// </summary>
    public static bool IsNotificationStillValid(
        AutoUpdateNotification notification,
        string? liveCurrentVersion)
    {
        if (notification is null)
        {
            throw new ArgumentNullException(nameof(notification));
        }

        if (string.IsNullOrWhiteSpace(liveCurrentVersion))
        {
            return false;
        }

        var live = liveCurrentVersion.Trim();
        var checkedVersion = notification.CurrentVersion.Trim();
        var avail = notification.AvailableVersion.Trim();

        // The notification is tied to the install it was checked against. If the live version
        // differs (trimmed, case-insensitive), the result is dropped even when the advertised
        // version is still newer; for example, it was checked at 1.0 and the install is now 1.1.
        if (!string.Equals(live, checkedVersion, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // A thrown comparison also counts as stale.
            return UpdateReleaseMetadata.IsNewerVersion(avail, live);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Single-flight core (checker guard is separate). Returns null when up to date or on silent failure.
    /// </summary>
    public static async Task<AutoUpdateNotification?> TryCheckAsync(
        Func<string?> getCurrentVersion,
        Func<string, CancellationToken, Task<UpdateInfo?>> checkForUpdateAsync,
        string reason,
        CancellationToken cancellationToken = default)
    {
        if (getCurrentVersion is null) throw new ArgumentNullException(nameof(getCurrentVersion));
        if (checkForUpdateAsync is null) throw new ArgumentNullException(nameof(checkForUpdateAsync));
        // A blank reason is replaced with "unknown" so every log line still carries a label.
        if (string.IsNullOrWhiteSpace(reason)) reason = "unknown";

        try
        {
            // An already-cancelled token exits through the OperationCanceledException branch
            // before any version is read.
            cancellationToken.ThrowIfCancellationRequested();

            var installedVersion = getCurrentVersion();
            // Without an installed version there is nothing to check against, so the check is
            // skipped.
            if (string.IsNullOrWhiteSpace(installedVersion))
            {
                DiagnosticLogger.Log($"AutoUpdateCheck ({reason}): no pack version; skip.");
                return null;
            }

            DiagnosticLogger.Log($"AutoUpdateCheck ({reason}): checking current={installedVersion}");

            // Null from the delegate is read as up to date, and a non-null UpdateInfo is read as a
            // newer release. ConfigureAwait(false) means the rest of the method need not run on
            // the caller's context.
            var updateInfo = await checkForUpdateAsync(installedVersion, cancellationToken).ConfigureAwait(false);
            if (updateInfo is null)
            {
                DiagnosticLogger.Log($"AutoUpdateCheck ({reason}): up to date ({installedVersion}).");
                return null;
            }

            DiagnosticLogger.Log(
                $"AutoUpdateCheck ({reason}): update available {installedVersion} -> {updateInfo.Version}");

            // The version the check ran against is stored so a later validity test can detect that
            // the install has changed since.
            return new AutoUpdateNotification(installedVersion, updateInfo.Version, updateInfo);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including cancellation raised inside the delegate, is reported as null
            // like any other non-result.
            DiagnosticLogger.Log($"AutoUpdateCheck ({reason}): cancelled.");
            return null;
        }
        catch (Exception ex)
        {
            // Silent failure path for background checks (content-free log shape).
            DiagnosticLogger.Log(
                $"AutoUpdateCheck ({reason}): silent failure {ex.GetType().Name}: {ex.Message}");
            // Every other exception is swallowed, so a background check never fails its caller.
            return null;
        }
    }
}

/// <summary>Pending notification queued for Revit Idling — never shows UI from HTTP continuation.</summary>
internal sealed record AutoUpdateNotification(
    string CurrentVersion,
    string AvailableVersion,
    UpdateInfo UpdateInfo);
