using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Result of scanning the managed preset library directory.
/// </summary>
public abstract record PresetLibraryEntry
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so matching on Readable
    /// and Unreadable covers every entry.
    /// </summary>
    private PresetLibraryEntry()
    {
    }

    /// <summary>
    /// Successfully decoded managed preset summary.
    /// </summary>
    public sealed record Readable(TagMappingPresetSummary Preset) : PresetLibraryEntry;

    /// <summary>
    /// Invalid or unreadable managed preset file.
    /// </summary>
    public sealed record Unreadable(string PresetId, ConfigurationFileFailure Failure) : PresetLibraryEntry;
}
