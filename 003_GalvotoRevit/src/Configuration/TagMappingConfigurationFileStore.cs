/*
 * Reads, writes, copies and deletes tag-mapping configuration and preset files, handing JSON work
 * to JsonFileStore with an operation name and a recovery hint. Both preset loaders funnel into
 * MapImportedPreset, which rejects a missing name or config, coalesces and schema-upgrades the
 * config, then checks mapping ids. WritePreset is the reverse path: it validates the preset, fills
 * in a default author and timestamp, and writes a cloned config. ReadBytes and Delete wrap IO and
 * access failures in InvalidOperationException, and a missing file is a no-op or null result there
 * and in CreateBackup.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Configuration;

public sealed class TagMappingConfigurationFileStore : ITagMappingConfigurationFileStore
{
    public ImportedTagMappingPreset LoadPreset(string filePath)
    {
        var document = JsonFileStore.Load<ImportedPresetDocument>(
            filePath,
            operation: "LoadPresetConfig",
            recovery: "Replace the file with a valid preset .json file.");

        return MapImportedPreset(document, filePath);
    }

    /// <summary>
    /// The source description stands in for a path in any error message that MapImportedPreset
    /// raises.
    /// </summary>
    public ImportedTagMappingPreset LoadPresetFromJson(string json, string sourceDescription)
    {
        var document = JsonFileStore.LoadFromJson<ImportedPresetDocument>(
            json,
            operation: "LoadPresetConfigFromJson",
            sourceDescription,
            recovery: "Paste a valid .preset.json payload.");

        return MapImportedPreset(document, sourceDescription);
    }

    public void WritePreset(string filePath, ImportedTagMappingPreset preset)
    {
        Guard.ThrowIfNull(preset, nameof(preset));
        // A whitespace-only name is rejected here because it would be trimmed to an empty string
        // and then fail MapImportedPreset's name check when the preset is loaded again.
        if (string.IsNullOrWhiteSpace(preset.Name))
        {
            throw new InvalidOperationException(
                "WritePresetConfig: preset name is empty. Rename the preset before exporting it.");
        }
        Guard.ThrowIfNull(preset.Config, nameof(preset.Config));

        // The stored author falls back to "Galvoto" and the timestamp to the current UTC time when
        // the preset still holds default(DateTime). The config goes through Clone, so the written
        // copy is coalesced the same way loaded configs are.
        var document = new ImportedPresetDocument(
            Name: preset.Name.Trim(),
            CreatedBy: string.IsNullOrWhiteSpace(preset.CreatedBy) ? "Galvoto" : preset.CreatedBy.Trim(),
            CreatedAtUtc: preset.CreatedAtUtc == default ? DateTime.UtcNow : preset.CreatedAtUtc,
            Config: Clone(preset.Config),
            Domain: TagMappingPresetDomains.ToJson(preset.Domain),
            UnclassifiedElements: preset.UnclassifiedElements);

        JsonFileStore.WriteAtomic(
            filePath,
            document,
            operation: "WritePresetConfig",
            recovery: "Ensure the destination folder is writable and the file is not locked.");
    }

    public TagMappingConfiguration Clone(TagMappingConfiguration config)
    {
        return TagMappingCollectionCoalescer.Coalesce(JsonFileStore.Clone(config, "CloneTagMappingConfig"));
    }

    /// <summary>True when both configurations serialise to identical JSON bytes.</summary>
    public bool AreEquivalent(TagMappingConfiguration left, TagMappingConfiguration right)
    {
        // The comparison is byte-for-byte, so any difference in serialised output, including item
        // order within a collection, makes the two configurations count as different.
        return JsonFileStore.SerializeToUtf8Bytes(left).AsSpan()
            .SequenceEqual(JsonFileStore.SerializeToUtf8Bytes(right));
    }

    public string? CreateBackup(string sourceFilePath, string backupDirectoryPath)
    {
        // A missing source yields null, so callers can tell that no backup was made from a backup
        // that was made.
        if (!File.Exists(sourceFilePath))
        {
            return null;
        }

        Directory.CreateDirectory(backupDirectoryPath);
        // The UTC stamp goes down to milliseconds and uses the invariant culture, giving names
        // like galvoto-tag-mapping.yyyyMMdd-HHmmss-fff.json whatever the user's locale.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
        var fileName = $"galvoto-tag-mapping.{stamp}.json";
        var destinationPath = Path.Combine(backupDirectoryPath, fileName);
        // Because overwrite is false, a second backup stamped in the same millisecond makes
        // File.Copy throw IOException, which is not caught here.
        File.Copy(sourceFilePath, destinationPath, overwrite: false);
        return destinationPath;
    }

    public void WriteAtomic(string filePath, TagMappingConfiguration config)
    {
        JsonFileStore.WriteAtomic(
            filePath,
            config,
            operation: "WriteTagMappingConfig",
            recovery: "Ensure the folder is writable and the file is not locked.");
    }

    public byte[]? ReadBytes(string filePath)
    {
        try
        {
            // A file that disappears between the Exists check and the read raises an IOException,
            // and the catch below turns it into the same wrapped error as any other read failure.
            return File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"ReadFileBytes: file read failed at '{filePath}'. Ensure the file is accessible.", ex);
        }
    }

    public void WriteBytesAtomic(string filePath, byte[] content)
    {
        JsonFileStore.WriteAllBytesAtomic(
            filePath,
            content,
            operation: "WriteFileBytes",
            recovery: "Ensure the folder is writable and the file is not locked.");
    }

    public void Delete(string filePath)
    {
        try
        {
            // Deleting a missing file is a silent no-op, so repeated deletes do not fail.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"DeleteFile: delete failed for '{filePath}'. Ensure the file is not locked or read-only.",
                ex);
        }
    }

    private static ImportedTagMappingPreset MapImportedPreset(
        ImportedPresetDocument document,
        string sourceDescription)
    {
        if (string.IsNullOrWhiteSpace(document.Name))
        {
            throw new InvalidOperationException(
                $"LoadPresetConfig: preset name is missing in '{sourceDescription}'. Use a valid preset .json file.");
        }

        if (document.Config is null)
        {
            throw new InvalidOperationException(
                $"LoadPresetConfig: preset configuration is missing in '{sourceDescription}'. Use a valid preset .json file.");
        }

        // Coalescing happens before the schema upgrade, so Upgrade always receives the coalesced
        // shape. The id check runs last, on the upgraded config.
        var config = TagMappingSchemaMigration.Upgrade(TagMappingCollectionCoalescer.Coalesce(document.Config));
        MappingIdentity.ThrowIfBlankIds(config, sourceDescription);
        // The author gets the same "Galvoto" fallback as WritePreset. CreatedAtUtc is kept as
        // read, even when it is default. A null or unrecognised Domain becomes HVAC.
        return new ImportedTagMappingPreset(
            Name: document.Name.Trim(),
            CreatedBy: string.IsNullOrWhiteSpace(document.CreatedBy) ? "Galvoto" : document.CreatedBy.Trim(),
            CreatedAtUtc: document.CreatedAtUtc,
            Config: config,
            Domain: TagMappingPresetDomains.ParseOrHvac(document.Domain),
            UnclassifiedElements: document.UnclassifiedElements);
    }

    /// <summary>
    /// Domain and UnclassifiedElements are nullable. MapImportedPreset passes UnclassifiedElements
    /// through unchanged, possibly null.
    /// </summary>
    private sealed record ImportedPresetDocument(
        string Name,
        string CreatedBy,
        DateTime CreatedAtUtc,
        TagMappingConfiguration Config,
        string? Domain = null,
        IReadOnlyList<TagMappingPresetUnclassifiedElement>? UnclassifiedElements = null);
}
