using System;
using System.Collections.Generic;
using System.Linq;

using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.UI.ConfigEditor;

/* IgnoredFamilies is a group-scoped, ordered list, and TagMappingConfiguration
   is an immutable record, so every edit of the ignore list goes through here.

   Only one group's list is ever replaced per edit; other groups are untouched. */
internal static class IgnoredFamilyEdits
{
    /* The ignored types of one family in one group: every matching ignored
       family in that group, flattened into distinct type names. */
    public static IReadOnlyList<string> TypesOf(
        TagMappingConfiguration config,
        string groupName,
        string familyName) =>
        config.Ignored?
            .Where(ignored => string.Equals(ignored.ElementGroup, groupName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(ignored => ignored.ElementFamilies ?? Array.Empty<ElementFamilyTypes>())
            .Where(family => string.Equals(family.ElementFamilyName, familyName, StringComparison.OrdinalIgnoreCase))
            .SelectMany(family => family.ElementFamilyTypeNames ?? Array.Empty<string>())
            .Distinct(StringComparer.Ordinal)
            .ToArray()
        ?? Array.Empty<string>();

    /* Sets one family inside one group's ignore list to exactly typeNames, and
       returns the whole configuration for the caller to save back: the group's
       other families and every other group are kept as they were. An empty
       typeNames drops the family, and a group left with no families is dropped. */
    public static TagMappingConfiguration SetFamily(
        TagMappingConfiguration config,
        string groupName,
        string familyName,
        IReadOnlyList<string> typeNames)
    {
        // Copied into a list so the configuration's own array is never changed.
        var entries = (config.Ignored ?? Array.Empty<IgnoredFamilies>()).ToList();
        // Groups match case-insensitively, and only the first match is edited.
        var index = entries.FindIndex(entry => string.Equals(entry.ElementGroup, groupName, StringComparison.OrdinalIgnoreCase));

        // Any existing entry for the family is removed whatever its casing, and the caller's
        // typeNames replace it rather than merge with it.
        var families = index < 0
            ? []
            : (entries[index].ElementFamilies ?? Array.Empty<ElementFamilyTypes>())
                .Where(family => !string.Equals(family.ElementFamilyName, familyName, StringComparison.OrdinalIgnoreCase))
                .ToList();

        if (typeNames.Count > 0)
        {
            families.Add(new ElementFamilyTypes(familyName, typeNames));
            // Ordinal, so case counts: "Zeta" sorts before "alpha".
            families.Sort((left, right) => StringComparer.Ordinal.Compare(left.ElementFamilyName, right.ElementFamilyName));
        }

        // The group takes the caller's casing of groupName.
        var edited = new IgnoredFamilies(groupName, families);
        if (index >= 0)
        {
            entries[index] = edited;
        }
        else
        {
            // A new group goes last. With empty typeNames it has no families and is dropped again
            // below.
            entries.Add(edited);
        }

        /* Order inside Ignored is preserved; only empty family lists are dropped. */
        var kept = entries.Where(entry => entry.ElementFamilies is null || entry.ElementFamilies.Count > 0).ToArray();
        // Null when nothing is left, so no ignored families are written.
        return config with { Ignored = kept.Length == 0 ? null : kept };
    }
}
