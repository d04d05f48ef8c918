using System.IO;
using System.Text.Json;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Reads a mapping configuration from a JSON file on disk. It never modifies the file, which is
/// what makes a "migration already applied" diagnostic trustworthy.
/// </summary>
public sealed class JsonTagMappingConfigurationReader : ITagMappingConfigurationReader
{
    /// <summary>
    /// Case-insensitive property names and skipped comments let a hand-edited file with differently
    /// cased keys or JSON comments still parse.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    public TagMappingReadResult Read(string filePath)
    {
        if (!TryReadStored(filePath, out var stored, out var failure))
        {
            // TryReadStored sets the failure whenever it returns false, so the null-forgiving
            // operator holds.
            return new TagMappingReadResult.Unavailable(failure!);
        }

        // A file saved by an older version must not be handed out as if it were current, so
        // "is the envelope current" has to be checked here, before any caller sees it.
        if (!TagMappingSchema.IsCurrent(stored))
        {
            return new TagMappingReadResult.Unavailable(new ConfigurationFileFailure(
                ConfigurationFileFailureKind.MigrationNotPersisted,
                filePath,
                $"'{filePath}' was saved by an older version of GalvoTo and has not been upgraded.",
                "Open Configure Auto-Tag to upgrade it, or import it as a new preset."));
        }

        return new TagMappingReadResult.Loaded(stored);
    }

    /// <summary>
    /// Unlike Read, this accepts a legacy envelope. On success the configuration is the coalesced
    /// form and may still need upgrading; on failure exactly one failure is set and the
    /// configuration is null.
    /// </summary>
    public static bool TryReadStored(string filePath, out TagMappingConfiguration? stored, out ConfigurationFileFailure? failure)
    {
        stored = null;
        failure = null;

        // A null or blank path is reported as Missing rather than thrown.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            failure = Failure(ConfigurationFileFailureKind.Missing, filePath, "The active tag mapping file was not found.", "Open Configure Auto-Tag and apply a preset to create it.");
            return false;
        }

        TagMappingConfiguration? raw;
        try
        {
            raw = JsonSerializer.Deserialize<TagMappingConfiguration>(File.ReadAllText(filePath), Options);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failure = Failure(ConfigurationFileFailureKind.Unreadable, filePath,
                $"GalvoTo could not read '{filePath}'. The file is locked or access to it is denied.",
                "Close any program using the file, then try again. If it stays locked, apply a different preset or restore the file from the backups folder.");
            return false;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException)
        {
            failure = Failure(ConfigurationFileFailureKind.InvalidContent, filePath,
                $"'{filePath}' is not valid tag mapping JSON.",
                "Fix or replace the file, or apply a different preset in Configure Auto-Tag.");
            return false;
        }

        // A document holding only the JSON literal null deserializes to null instead of throwing.
        if (raw is null)
        {
            failure = Failure(ConfigurationFileFailureKind.InvalidContent, filePath, $"'{filePath}' is empty.", "Replace the file with a valid tag mapping, or apply a preset in Configure Auto-Tag.");
            return false;
        }

        // The version is checked before coalescing, so a file that is too new is reported as
        // UnsupportedVersion rather than as invalid content.
        if (!TagMappingSchema.IsSupported(raw.SchemaVersion))
        {
            failure = Failure(ConfigurationFileFailureKind.UnsupportedVersion, filePath,
                $"'{filePath}' uses format version {raw.SchemaVersion}, but this version of GalvoTo reads up to version {2}.",
                "Update GalvoTo to open it, or apply a preset saved by this version.");
            return false;
        }

        // A legacy file parsed above; an id-less interior is identity work for the upgrade,
        // not corruption. Only a current file that still lacks ids is rejected.
        var provisional = TagMappingCollectionCoalescer.Coalesce(raw);
        if (TagMappingSchema.IsCurrent(provisional) && MappingIdentity.HasBlankIds(provisional))
        {
            failure = Failure(ConfigurationFileFailureKind.InvalidContent, filePath,
                $"'{filePath}' is missing selector or binding ids, so it cannot be used.",
                "Apply a different preset, or contact support if you need this one recovered.");
            return false;
        }

        stored = provisional;
        return true;
    }

    /// <summary>
    /// A null path is recorded as an empty source.
    /// </summary>
    private static ConfigurationFileFailure Failure(ConfigurationFileFailureKind kind, string? source, string message, string recoveryInstruction) =>
        new(kind, source ?? string.Empty, message, recoveryInstruction);
}
