using System.Security.Cryptography;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Brings a pre-current-schema configuration file onto disk in the current schema, keeping
/// the original bytes recoverable.
/// </summary>
internal static class TagMappingDiskMigration
{
    /// <summary>
    /// Returns <paramref name="configuration"/> as <see cref="TagMappingReadResult.Loaded"/>
    /// when it is already current, migrates and rewrites the file when it is not, and
    /// otherwise returns <see cref="TagMappingReadResult.Unavailable"/> carrying a failure
    /// rather than throwing.
    /// </summary>
    internal static TagMappingReadResult EnsureCurrentFile(
        string filePath,
        TagMappingConfiguration configuration,
        string backupDirectoryPath,
        Action<TagMappingConfiguration> writeAtomic)
    {
        Guard.ThrowIfNullOrWhiteSpace(filePath, nameof(filePath));
        Guard.ThrowIfNull(configuration, nameof(configuration));
        Guard.ThrowIfNullOrWhiteSpace(backupDirectoryPath, nameof(backupDirectoryPath));
        Guard.ThrowIfNull(writeAtomic, nameof(writeAtomic));

        // An already-current file is returned untouched, with no backup and no write.
        if (TagMappingSchema.IsCurrent(configuration))
        {
            return new TagMappingReadResult.Loaded(configuration);
        }

        // An unsupported version is rejected before any upgrade is tried, so the file and the
        // backup folder stay as they were.
        if (!TagMappingSchema.IsSupported(configuration.SchemaVersion))
        {
            return new TagMappingReadResult.Unavailable(
                UnsupportedVersion(filePath, configuration.SchemaVersion));
        }

        // Upgrading in memory first means a failed upgrade leaves neither a backup nor a rewritten
        // file.
        TagMappingConfiguration upgraded;
        try
        {
            upgraded = TagMappingSchemaMigration.Upgrade(configuration);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A malformed or partially-upgraded mapping cannot be migrated, and failing is
            // safer than writing a half-converted configuration back to disk.
            Logger.Error($"Upgrading '{filePath}' failed: {ex}");
            return new TagMappingReadResult.Unavailable(new ConfigurationFileFailure(
                ConfigurationFileFailureKind.InvalidContent,
                filePath,
                $"'{filePath}' was saved by an older version of GalvoTo and its content could not be upgraded.",
                "Fix or replace the file, or apply a different preset in Configure Auto-Tag."));
        }

        try
        {
            // Back up before writing, so the original content is kept even if the rewrite fails.
            BackUp(filePath, backupDirectoryPath);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Error($"Backing up '{filePath}' before its upgrade failed: {ex}");
            // Without a backup the file is not rewritten, so its original content is always kept.
            return new TagMappingReadResult.Unavailable(NotPersisted(filePath, "make a backup of it"));
        }

        try
        {
            // The write is supplied by the caller. The upgraded configuration is returned as
            // loaded only after this write succeeds.
            writeAtomic(upgraded);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Error($"Writing the upgraded '{filePath}' failed: {ex}");
            return new TagMappingReadResult.Unavailable(NotPersisted(filePath, "save the upgraded file"));
        }

        return new TagMappingReadResult.Loaded(upgraded);
    }

    internal static ConfigurationFileFailure UnsupportedVersion(string filePath, int version)
    {
        return new ConfigurationFileFailure(
            ConfigurationFileFailureKind.UnsupportedVersion,
            filePath,
            $"'{filePath}' uses format version {version}, but this version of GalvoTo reads up to " +
            $"version {2}.",
            "Update GalvoTo to open it, or apply a preset saved by this version.");
    }

    private static ConfigurationFileFailure NotPersisted(string filePath, string whatFailed)
    {
        return new ConfigurationFileFailure(
            ConfigurationFileFailureKind.MigrationNotPersisted,
            filePath,
            $"'{filePath}' was saved by an older version of GalvoTo and needs an upgrade, but GalvoTo " +
            $"could not {whatFailed}. The file was left as it was.",
            "Copy the file to a folder you can write to, then import it as a preset in Configure Auto-Tag.");
    }

    /// <summary>
    /// Copies the pre-upgrade bytes next to the store as a content-keyed backup.
    /// </summary>
    /// <remarks>
    /// Keyed on the content hash rather than a timestamp, so the same content gets exactly
    /// one backup no matter how often the upgrade is attempted. An existing backup is
    /// trusted, not overwritten.
    /// </remarks>
    private static void BackUp(string filePath, string backupDirectoryPath)
    {
        Directory.CreateDirectory(backupDirectoryPath);
        // The same bytes are both hashed and copied, so a backup's content always matches the hash
        // in its name.
        var bytes = File.ReadAllBytes(filePath);

        string hash;
        using (var sha = SHA256.Create())
        {
            // Only the first 6 of the 32 hash bytes are kept, giving 12 lowercase hex characters:
            // "AB-01-CD-23-EF-45" becomes "ab01cd23ef45".
            hash = BitConverter.ToString(sha.ComputeHash(bytes), 0, 6).Replace("-", string.Empty).ToLowerInvariant();
        }

        // For "config.json" this gives "config.<12 hex>.pre-upgrade.json". Only the last extension
        // is dropped.
        var backupPath = Path.Combine(
            backupDirectoryPath,
            $"{Path.GetFileNameWithoutExtension(filePath)}.{hash}.pre-upgrade.json");

        if (File.Exists(backupPath))
        {
            return;
        }

        // Write to a scratch name and rename, so an interrupted copy never occupies the
        // backup name and later blocks a successful migration.
        var scratchPath = $"{backupPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The GUID in the scratch name keeps concurrent sessions from writing to the same
            // scratch file.
            File.WriteAllBytes(scratchPath, bytes);
            // Checked again just before the move, to narrow the window in which another session
            // may create the backup.
            if (!File.Exists(backupPath))
            {
                File.Move(scratchPath, backupPath);
            }
        }
        catch (IOException) when (File.Exists(backupPath))
        {
            // Another session finished the same backup between our check and rename.
            // Its content for this hash is identical by construction, so its copy is kept.
        }
        finally
        {
            // Runs on every path. After a successful move the scratch file no longer exists;
            // otherwise the leftover copy is removed here.
            if (File.Exists(scratchPath))
            {
                File.Delete(scratchPath);
            }
        }
    }
}
