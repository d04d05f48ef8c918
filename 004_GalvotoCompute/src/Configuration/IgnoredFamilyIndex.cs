namespace Galvoto.Compute.Configuration;

/// <summary>
/// Per-group index of ignored family entries from a <see cref="TagMappingConfiguration"/>,
/// used to skip elements before mapping lookup.
/// </summary>
public sealed class IgnoredFamilyIndex
{
    private readonly HashSet<(ElementGroup, string, string)> _keys;

    private IgnoredFamilyIndex(HashSet<(ElementGroup, string, string)> keys)
    {
        _keys = keys;
    }

    public bool IsEmpty => _keys.Count == 0;

    /// <summary>
    /// Builds the index from <paramref name="config"/>. Unknown <c>ElementGroup</c> strings are
    /// skipped silently.
    /// </summary>
    public static IgnoredFamilyIndex Build(TagMappingConfiguration? config)
    {
        var keys = new HashSet<(ElementGroup, string, string)>();
        // A null config or null lists produce an empty index instead of throwing.
        foreach (var entry in config?.Ignored ?? Array.Empty<IgnoredFamilies>())
        {
            // Group names are parsed case-sensitively here, and entries that fail to parse are
            // dropped.
            if (!Enum.TryParse<ElementGroup>(entry.ElementGroup, out var group))
            {
                continue;
            }

            // Keys are stored under the runtime group, so Contains must be called with the runtime
            // value.
            var runtimeGroup = MappingIndexBuilder.ToRuntimeElementGroup(group);

            foreach (var family in entry.ElementFamilies ?? Array.Empty<ElementFamilyTypes>())
            {
                var typeNames = family.ElementFamilyTypeNames ?? Array.Empty<string>();
                foreach (var typeName in typeNames)
                {
                    keys.Add((runtimeGroup, family.ElementFamilyName, typeName));
                }
            }
        }

        return new IgnoredFamilyIndex(keys);
    }

    /// <summary>
    /// A type name of "*" ignores every type of that family within the group.
    /// </summary>
    public bool Contains(ElementGroup group, string familyName, string typeName)
        => _keys.Contains((group, familyName, typeName)) || _keys.Contains((group, familyName, "*"));
}
