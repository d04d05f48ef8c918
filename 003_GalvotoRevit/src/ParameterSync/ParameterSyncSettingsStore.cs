/*
 * Keeps Parameter Sync Tool settings for every project in one JSON file, keyed by the trimmed
 * project key. Load reads the file and returns the entry whose key matches case-insensitively.
 * Save loads the existing document, replaces or adds this project's entry while collapsing
 * case-only variants of its key, and writes the whole document back. Both methods catch every
 * exception, so a missing file, unreadable JSON or a blank key never reaches the caller.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvoto.Revit.Configuration;
using Galvoto.Client.Storage;

namespace Galvoto.Revit.ParameterSync;

internal sealed class ParameterSyncSettingsStore : IParameterSyncSettingsStore
{
    public ParameterSyncToolSettings? Load(string projectKey)
    {
        try
        {
            var filePath = GetFilePath();
            if (!File.Exists(filePath))
            {
                return null;
            }

            var document = JsonFileStore.Load<ParameterSyncSettingsDocument>(
                filePath,
                "ParameterSyncSettingsStore.Load",
                "Reset the Parameter Sync Tool settings and reconfigure the tool.");

            var normalizedProjectKey = NormalizeProjectKey(projectKey);
            // The Key pattern rejects the default pair FirstOrDefault yields when nothing matches;
            // a key saved as "C:\Jobs\A.rvt" is found for "c:\jobs\a.rvt".
            if (document.Projects is not null &&
                document.Projects.FirstOrDefault(entry => string.Equals(entry.Key, normalizedProjectKey, StringComparison.OrdinalIgnoreCase)) is { Key: not null } savedProject)
            {
                return savedProject.Value;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Persists the settings for the given project key.
    /// </summary>
    public void Save(string projectKey, ParameterSyncToolSettings settings)
    {
        try
        {
            var filePath = GetFilePath();
            // Other projects' entries are loaded so the rewrite keeps them; a missing file starts
            // from an empty ordinal dictionary.
            var document = File.Exists(filePath)
                ? JsonFileStore.Load<ParameterSyncSettingsDocument>(
                    filePath,
                    "ParameterSyncSettingsStore.Save",
                    "Reset the Parameter Sync Tool settings and reconfigure the tool.")
                : new ParameterSyncSettingsDocument(new Dictionary<string, ParameterSyncToolSettings>(StringComparer.Ordinal));
            var projects = document.Projects ?? new Dictionary<string, ParameterSyncToolSettings>(StringComparer.Ordinal);
            var normalizedProjectKey = NormalizeProjectKey(projectKey);
            var caseVariantKey = projects.Keys.FirstOrDefault(key =>
                string.Equals(key, normalizedProjectKey, StringComparison.OrdinalIgnoreCase));
            // Example: stored "C:\A.rvt" and incoming "c:\a.rvt" removes the old entry before the
            // new casing is stored; an exact match is just overwritten below.
            if (caseVariantKey is not null && !string.Equals(caseVariantKey, normalizedProjectKey, StringComparison.Ordinal))
            {
                // The same project path can arrive with different casing; keep a single entry per project.
                projects.Remove(caseVariantKey);
            }

            projects[normalizedProjectKey] = settings;
            JsonFileStore.WriteAtomic(
                filePath,
                new ParameterSyncSettingsDocument(projects),
                "ParameterSyncSettingsStore.Save",
                "Ensure the Galvoto AppData folder is writable.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Load and Save share this one file for all projects.
    /// </summary>
    private static string GetFilePath() => Path.Combine(GalvotoAppData.GetDirectory(), "AutoTag", "parameter-sync-tool.json");

    private static string NormalizeProjectKey(string projectKey)
    {
        // Throws for null, empty or whitespace keys; the catch blocks turn this into a null load
        // or a skipped save.
        if (string.IsNullOrWhiteSpace(projectKey))
        {
            throw new ArgumentException("A non-empty project key is required.", nameof(projectKey));
        }

        // Preserve the key as given apart from surrounding whitespace.
        return projectKey.Trim();
    }
}

internal sealed record ParameterSyncSettingsDocument(
    Dictionary<string, ParameterSyncToolSettings> Projects);
