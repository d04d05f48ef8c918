/*
 * Loads and saves typed state as camel-case JSON files in the trail app-data directory, with every
 * access going through one static lock. Loading returns a fresh empty object when the file is
 * missing, unreadable or not valid JSON. Saving writes a temporary file, then swaps it in, and
 * ignores I/O, access and JSON failures.
 */
using System;
using System.IO;
using System.Text.Json;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Telemetry;

/// <summary>
/// Best-effort persistence for weekly usage summaries (not part of <c>settings.json</c>).
/// </summary>
internal static class WeeklyUsageJsonStore
{
    /// <summary>
    /// One lock covers every file name, so reads and writes of different files also wait on each
    /// other, within this process only.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static T LoadOrCreate<T>(string fileName, Func<T> createEmpty) where T : class
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name is required.", nameof(fileName));
        }

        if (createEmpty is null)
        {
            throw new ArgumentNullException(nameof(createEmpty));
        }

        var path = Path.Combine(TrailPaths.AppDataDirectory, fileName);
        lock (Gate)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return createEmpty();
                }

                var json = File.ReadAllText(path);
                var parsed = JsonSerializer.Deserialize<T>(json, JsonOptions);
                // A file holding the JSON literal null deserialises to null and also gives an
                // empty state.
                return parsed ?? createEmpty();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return createEmpty();
            }
        }
    }

    public static void Save<T>(string fileName, T state) where T : class
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("File name is required.", nameof(fileName));
        }

        if (state is null)
        {
            throw new ArgumentNullException(nameof(state));
        }

        var path = Path.Combine(TrailPaths.AppDataDirectory, fileName);
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                var json = JsonSerializer.Serialize(state, JsonOptions);
                // A unique temp name per save stops writers from overwriting each other's temp
                // file, and the full content is written before the target is touched.
                var tempPath = Path.Combine(TrailPaths.AppDataDirectory, $"{fileName}.{Guid.NewGuid():N}.tmp");
                File.WriteAllText(tempPath, json);
                if (File.Exists(path))
                {
                    // Replace swaps the new content in when the target exists; Move is used
                    // otherwise because Replace needs an existing destination. A null backup name
                    // keeps no backup.
                    File.Replace(tempPath, path, null);
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                // Ignore persistence failures; UI continues with in-memory state.
            }
        }
    }
}
