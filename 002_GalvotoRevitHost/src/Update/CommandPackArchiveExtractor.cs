/*
 * Extracts one Revit version's command pack from an installer ZIP into a staging directory, then
 * validates it. Only file entries under "{revitFolderName}/CommandPack/" are copied, with that
 * prefix stripped, and each resolved target path must stay under the destination root.
 * ValidateExtractedPack then reads the manifest and version files, runs the manifest validator,
 * and checks that each required assembly exists. Any failure throws UpdateException or
 * CommandPackValidationException.
 */
using System;
using System.IO;
using System.IO.Compression;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Manifest;

namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Unpacks a Galvoto installer ZIP containing Revit{year}/CommandPack/* into an empty staging directory.
/// </summary>
internal static class CommandPackArchiveExtractor
{
    /// <summary>
    /// Each must sit at the pack root; they are checked only after the manifest validator passes.
    /// </summary>
    private static readonly string[] RequiredAssemblies =
    {
        "Galvoto.Revit.dll",
        "Galvoto.Client.dll",
        "Galvoto.Compute.dll"
    };

    /// <summary>
    /// Extracts every entry under <paramref name="revitFolderName"/>/CommandPack/ to <paramref name="destinationDirectory"/>.
    /// </summary>
    public static void ExtractRevitVersion(
        string zipPath,
        string revitFolderName,
        string destinationDirectory)
    {
        if (string.IsNullOrWhiteSpace(revitFolderName))
        {
            throw new ArgumentException("Revit folder name must not be empty.", nameof(revitFolderName));
        }

        // "Revit2024/" and "Revit2024" both give "Revit2024/CommandPack/"; ZIP names use forward
        // slashes, and the match is case-insensitive.
        var prefix = revitFolderName.TrimEnd('/') + "/CommandPack/";
        var destRoot = Path.GetFullPath(destinationDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The trailing separator stops a sibling such as "stage2" from passing a prefix test for
        // "stage", and it rejects an entry that resolves to the root itself.
        var destPrefix = destRoot + Path.DirectorySeparatorChar;
        var extracted = 0;

        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped; folders are created from file
            // paths instead.
            if (string.IsNullOrEmpty(entry.Name)) continue;

            var normalized = entry.FullName;
            if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

            var relative = normalized.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar);
            // GetFullPath collapses ".." segments, so an entry like
            // "Revit2024/CommandPack/../../x.dll" resolves outside and is rejected below.
            var destPath = Path.GetFullPath(Path.Combine(destinationDirectory, relative));

            // PackagePackCommand uses a flat current/ layout: CommandPack/Galvoto.Revit.dll -> current/Galvoto.Revit.dll,
            // not current/CommandPack/Galvoto.Revit.dll.

            if (!destPath.StartsWith(destPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException(
                    $"Archive entry '{entry.FullName}' resolves outside the destination directory.");
            }

            var destDir = Path.GetDirectoryName(destPath);
            if (string.IsNullOrEmpty(destDir))
            {
                throw new UpdateException($"Archive entry '{entry.FullName}' has no destination directory.");
            }

            Directory.CreateDirectory(destDir);
            // Existing files are overwritten, so a non-empty destination ends up with the
            // archive's copies.
            entry.ExtractToFile(destPath, overwrite: true);
            extracted++;
        }

        // An archive with no matching file entries is an error, not an empty success.
        if (extracted == 0)
        {
            throw new UpdateException(
                $"Verified pack ZIP contains no {revitFolderName}/CommandPack files.");
        }

        ValidateExtractedPack(destinationDirectory);
    }

    /// <summary>Validates manifest, version, inventory, and Host-managed assemblies inside the extracted pack.</summary>
    public static void ValidateExtractedPack(string directory)
    {
        var reader = new CommandPackManifestReader();
        // Both files are read from the pack root, and any read failure propagates to the caller.
        var manifest = reader.Read(Path.Combine(directory, "commands-manifest.json"));
        var version = reader.ReadVersion(Path.Combine(directory, "version.json"));
        var result = new CommandPackManifestValidator().Validate(manifest, version, directory);

        if (!result.IsValid)
        {
            throw new CommandPackValidationException(result.Errors);
        }

        foreach (var assembly in RequiredAssemblies)
        {
            var path = Path.Combine(directory, assembly);
            if (!File.Exists(path))
            {
                throw new UpdateException(
                    $"Extracted command pack is missing required assembly '{assembly}'.");
            }
        }
    }
}
