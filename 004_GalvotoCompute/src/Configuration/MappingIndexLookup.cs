/*
 * Looks up the mapping for a group, family and type by probing the index with up to three keys,
 * and reports which probe succeeded. The shorter overload and HasElementMapping both delegate to
 * the full overload and drop the outputs they do not need.
 */
namespace Galvoto.Compute.Configuration;

/// <summary>
/// Exact element-mapping lookup helpers over an already-authored mapping index.
/// Lookup order: exact type name, wildcard type name, then the legacy fabrication spelling
/// for fabrication groups.
/// </summary>
public static class MappingIndexLookup
{
    public enum MatchKind
    {
        None,
        Exact,
        Wildcard,
        LegacyCidPrefix
    }

    public static bool TryResolveElementMapping(
        IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex,
        ElementGroup group,
        string familyName,
        string typeName,
        out ResolvedMapping? mapping)
    {
        return TryResolveElementMapping(mappingIndex, group, familyName, typeName, out mapping, out _);
    }

    public static bool TryResolveElementMapping(
        IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex,
        ElementGroup group,
        string familyName,
        string typeName,
        out ResolvedMapping? mapping,
        out MatchKind matchKind)
    {
        if (mappingIndex.TryGetValue((group, familyName, typeName), out mapping))
        {
            matchKind = MatchKind.Exact;
            return true;
        }

        // The "*" key covers every type in the family, but an exact key is tried first and wins
        // whenever both exist.
        if (mappingIndex.TryGetValue((group, familyName, "*"), out mapping))
        {
            matchKind = MatchKind.Wildcard;
            return true;
        }

        // The legacy spelling is computed for any group. It is used only when the group is a
        // fabrication group and the index has an entry under that spelling.
        var legacyCidPrefix = FabricationTypeNames.TryGetLegacyFabricationTypeName(typeName);
        if (legacyCidPrefix is not null
            && FabricationTypeNames.IsFabricationGroup(group)
            && mappingIndex.TryGetValue((group, familyName, legacyCidPrefix), out mapping))
        {
            matchKind = MatchKind.LegacyCidPrefix;
            return true;
        }

        // Every failing path leaves both outputs at None and null.
        mapping = null;
        matchKind = MatchKind.None;
        return false;
    }

    public static bool HasElementMapping(
        IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> mappingIndex,
        ElementGroup group,
        string familyName,
        string typeName)
    {
        return TryResolveElementMapping(mappingIndex, group, familyName, typeName, out _);
    }
}
