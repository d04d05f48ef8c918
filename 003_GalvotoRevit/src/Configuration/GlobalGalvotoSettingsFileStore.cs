/*
 * Keeps the global settings as a JSON file at the path given by the path service. LoadOrCreate
 * writes defaults through Save when the file is missing, then reads the file and validates it.
 * Save validates the settings first. It then copies root properties it does not recognise from the
 * file on disk into the object it writes, and replaces the file atomically. IO and access errors
 * in either method are rethrown as InvalidOperationException naming the path.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Host implementation of <see cref="IGlobalGalvotoSettingsStore"/>: persists global presets to
/// the global settings path provided by <see cref="IRevitTagMappingPathService"/>.
/// </summary>
public sealed class GlobalGalvotoSettingsFileStore : IGlobalGalvotoSettingsStore
{
    private readonly IRevitTagMappingPathService _pathService;

    public GlobalGalvotoSettingsFileStore(IRevitTagMappingPathService pathService)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
    }

    public GlobalGalvotoSettings LoadOrCreate()
    {
        try
        {
            if (!File.Exists(_pathService.GlobalSettingsPath))
            {
                // Writing defaults first means the load below always finds a file. Because nothing
                // is on disk yet, Save skips its merge step here.
                Save(new GlobalGalvotoSettings());
            }

            var loaded = JsonFileStore.Load<GlobalGalvotoSettings>(
                _pathService.GlobalSettingsPath,
                "LoadGlobalSettings",
                "Replace the file with valid global settings JSON.");
            // Settings read from disk must pass the same Validate check that Save applies before
            // writing.
            loaded.Validate();
            return loaded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"LoadGlobalSettings: could not access '{_pathService.GlobalSettingsPath}'. Ensure the AppData folder is writable.",
                ex);
        }
    }

    public void Save(GlobalGalvotoSettings settings)
    {
        Guard.ThrowIfNull(settings);
        settings.Validate();
        try
        {
            // The merge below adds keys to the object returned by Copy, not to the settings the
            // caller passed in.
            var toSave = settings.Copy();
            if (File.Exists(_pathService.GlobalSettingsPath))
            {
                // Merge unknown root properties from the file on disk before overwriting.
                var onDisk = JsonFileStore.Load<GlobalGalvotoSettings>(
                    _pathService.GlobalSettingsPath,
                    "ReadGlobalSettingsBeforeWrite",
                    "Delete the file and try again, or contact Galvoto support.");
                if (onDisk.AdditionalProperties is not null)
                {
                    // A new dictionary uses ordinal key comparison, so keys that differ only in
                    // case stay separate.
                    toSave.AdditionalProperties ??= new(StringComparer.Ordinal);
                    foreach (var kvp in onDisk.AdditionalProperties)
                    {
                        // The caller's keys win. If "x" is in both, the caller's value is kept; a
                        // key found only on disk is carried over.
                        if (!toSave.AdditionalProperties.ContainsKey(kvp.Key))
                        {
                            toSave.AdditionalProperties[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }

            JsonFileStore.WriteAtomic(
                _pathService.GlobalSettingsPath,
                toSave,
                "WriteGlobalSettings",
                "Ensure the AppData folder is writable and the file is not locked.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                $"WriteGlobalSettings: could not access '{_pathService.GlobalSettingsPath}'. Ensure the AppData folder is writable.",
                ex);
        }
    }
}
