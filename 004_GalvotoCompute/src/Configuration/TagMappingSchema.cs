/*
 * Identifies the tag mapping format version and upgrades older mappings to the current one.
 * Upgrade returns a mapping already at Current unchanged and throws for versions outside Legacy to
 * Current. Otherwise it runs four steps in this order: coalescing collections, assigning missing
 * ids, migrating content names and migrating instance names. It then stamps the result with
 * Current.
 */
using System;

namespace Galvoto.Compute.Configuration;

public static class TagMappingSchema
{
    public const int Legacy = 0;
    public const int Current = 2;

    public static bool IsCurrent(TagMappingConfiguration configuration)
    {
        Guard.ThrowIfNull(configuration, nameof(configuration));
        return configuration.SchemaVersion == Current;
    }

    public static bool IsSupported(int version)
    {
        // Accepts 0, 1 and 2; negative versions and any version newer than Current fail this range
        // check.
        return version is >= Legacy and <= Current;
    }
}

public static class TagMappingSchemaMigration
{
    public static TagMappingConfiguration Upgrade(TagMappingConfiguration configuration)
    {
        Guard.ThrowIfNull(configuration, nameof(configuration));
        if (TagMappingSchema.IsCurrent(configuration))
        {
            return configuration;
        }

        if (!TagMappingSchema.IsSupported(configuration.SchemaVersion))
        {
            throw new InvalidOperationException(
                $"The tag mapping uses format version {configuration.SchemaVersion}, " +
                $"but this version of GalvoTo reads up to version {TagMappingSchema.Current}. " +
                "Update GalvoTo to open it.");
        }

        var coalesced = TagMappingCollectionCoalescer.Coalesce(configuration);
        // The change reports from each migration step are discarded through out _; only the
        // upgraded configuration is kept.
        var withIds = MappingIdentity.AssignMissingIds(coalesced, out _);
        var withContentNames = LegacyContentNames.Migrate(withIds, out _);
        var withInstanceNames = LegacyInstanceNames.Migrate(withContentNames, out _);
        // Copies the migrated record with only SchemaVersion replaced, so a later call on the
        // result takes the early return above.
        return withInstanceNames with { SchemaVersion = TagMappingSchema.Current };
    }
}
