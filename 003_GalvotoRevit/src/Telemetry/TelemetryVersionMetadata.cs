/*
 * Writes the plugin version under one fixed key and overwrites any earlier value; the key is
 * present even when the version is null.
 */
using System;
using System.Collections.Generic;

namespace Galvoto.Revit.Telemetry;

internal static class TelemetryVersionMetadata
{
    internal const string PluginVersionFieldName = "pluginVersion";

    public static void Add(IDictionary<string, object?> metadata, string? pluginVersion)
    {
        if (metadata is null)
        {
            throw new ArgumentNullException(nameof(metadata));
        }

        metadata[PluginVersionFieldName] = pluginVersion;
    }
}
