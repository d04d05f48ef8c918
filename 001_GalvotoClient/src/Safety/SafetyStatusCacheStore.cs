/*
 * Stores one safety status as JSON in a fixed file under the given directory and reads it back. A
 * per-instance lock serializes reads and writes. A missing, unreadable or malformed file reads as
 * null, while write failures propagate to the caller. Each write goes to a uniquely named
 * temporary file first, which is then swapped onto the target.
 */
using System;
using System.IO;
using System.Text.Json;
using Galvoto.Client.Api;

namespace Galvoto.Client.Safety;

/// <summary>
/// Persists the last successful remote safety snapshot under the app data directory.
/// </summary>
public sealed class SafetyStatusCacheStore
{
    public const string FileName = "safety-status-cache.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly string _filePath;
    private readonly object _gate = new();

    public SafetyStatusCacheStore(string appDataDirectory)
    {
        if (string.IsNullOrWhiteSpace(appDataDirectory)) { throw new ArgumentException("App data directory cannot be empty.", nameof(appDataDirectory)); }

        _filePath = Path.Combine(appDataDirectory, FileName);
    }

    public SafetyStatusData? Load()
    {
        lock (_gate)
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                // A file holding the JSON literal null also yields null.
                return JsonSerializer.Deserialize<SafetyStatusData>(json, JsonOptions);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
    }

    public void Save(SafetyStatusData status)
    {
        if (status is null) { throw new ArgumentNullException(nameof(status)); }

        var json = JsonSerializer.Serialize(status, JsonOptions);
        // Serialization and the parent-directory check run outside the lock; only the file
        // operations are serialized.
        var directory = Path.GetDirectoryName(_filePath)
            ?? throw new InvalidOperationException($"Safety cache path '{_filePath}' has no parent directory.");

        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's directory, so Replace and Move stay on one
            // volume. The GUID keeps separate writers from sharing a temporary name.
            var temporaryPath = Path.Combine(directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(temporaryPath, json);
                // Replace needs an existing target and Move needs a missing one, hence the branch.
                if (File.Exists(_filePath))
                {
                    File.Replace(temporaryPath, _filePath, destinationBackupFileName: null);
                }
                else
                {
                    File.Move(temporaryPath, _filePath);
                }
            }
            finally
            {
                // Removes the temporary file when writing, replacing or moving failed and left it
                // behind.
                if (File.Exists(temporaryPath))
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (IOException)
                    {
                        // File.Replace already moved the payload into place on success paths.
                    }
                }
            }
        }
    }
}
