/*
 * Answers whether an element's resolved mapping offers a given content type, and remembers each
 * answer per mapping index. The cache is a ConditionalWeakTable keyed by the mapping index object
 * itself, so a new index from a reload starts with an empty cache, and each cache lives only as
 * long as its index is reachable. Lookups go through MappingIndexLookup, and an element with no
 * resolvable mapping counts as unavailable.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Derives per-element content-type availability from the resolved mapping for the loaded element's type.
/// </summary>
public static class ContentGating
{
    private static readonly ConditionalWeakTable<IReadOnlyDictionary<(ElementGroup, string FamilyName, string TypeName), ResolvedMapping>, ConcurrentDictionary<ContentAvailabilityKey, bool>>
        AvailabilityCacheByMappingIndex = new();

    /// <summary>
    /// True when the element's resolved mapping lists the given content type as available.
    /// Returns false when no element-specific mapping exists.
    /// </summary>
    public static bool IsContentAvailable(NormalizedElement element, ContentType contentType, RuntimeGalvotoSettings config)
    {
        // Throws instead of returning false, so a missing mapping is never reported as "nothing
        // available".
        if (config.MappingIndex == null)
        {
            throw new InvalidOperationException(
                "ContentGating.IsContentAvailable: MappingIndex is null. " +
                "The active tag mapping configuration must be loaded before evaluating rules.");
        }

        var mappingIndex = config.MappingIndex;
        var cacheForMappingIndex = AvailabilityCacheByMappingIndex.GetValue(
            mappingIndex,
            _ => new ConcurrentDictionary<ContentAvailabilityKey, bool>());

        ContentAvailabilityKey cacheKey = new(
            element.Group,
            element.FamilyName,
            element.TypeName,
            contentType);

        // The static lambda gets the index as state instead of capturing it. Under contention the
        // factory may run more than once for one key, with one result kept.
        return cacheForMappingIndex.GetOrAdd(
            cacheKey,
            static (key, state) => ResolveContentAvailability(state, key),
            mappingIndex);
    }

    private static bool ResolveContentAvailability(
        IReadOnlyDictionary<(ElementGroup, string FamilyName, string TypeName), ResolvedMapping> mappingIndex,
        ContentAvailabilityKey key)
    {
        if (!MappingIndexLookup.TryResolveElementMapping(
                mappingIndex,
                key.Group,
                key.FamilyName,
                key.TypeName,
                out var mapping))
        {
            return false;
        }

        return mapping.AvailableAtomicContent.Contains(key.ContentType);
    }

    /// <summary>
    /// Compares all four fields by value, with ordinal, case-sensitive comparison of the names.
    /// </summary>
    private readonly record struct ContentAvailabilityKey(
        ElementGroup Group,
        string FamilyName,
        string TypeName,
        ContentType ContentType);
}
