using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>
/// Pure helpers that map configured tag family names to loaded <see cref="Family"/>
/// elements and their host categories. No Document state, no Revit transactions —
/// every method is a simple query over the given document.
/// </summary>
public static class ConfiguredTagFamilyResolver
{
    /// <summary>
    /// Collects every distinct <see cref="PhysicalTagBinding.TagFamilyName"/> across
    /// all element-group mappings in the configuration.
    /// </summary>
    public static System.Collections.Generic.HashSet<string> GetConfiguredTagFamilyNames(RuntimeGalvotoSettings config)
    {
        var names = new System.Collections.Generic.HashSet<string>();

        // With no mapping index the set stays empty, and ResolveFamilies then returns an empty
        // list.
        if (config.MappingIndex is null)
            return names;

        // Duplicate names across mappings collapse into one entry.
        foreach (var (_, resolved) in config.MappingIndex)
        {
            foreach (var binding in resolved.PhysicalTagBindings.Values)
                names.Add(binding.TagFamilyName);
        }

        return names;
    }

    /// <summary>
    /// Returns loaded <see cref="Family"/> elements whose name matches any entry in
    /// <paramref name="familyNames"/>. If the set is empty, returns an empty list.
    /// </summary>
    public static System.Collections.Generic.List<Family> ResolveFamilies(Document doc, System.Collections.Generic.IEnumerable<string> familyNames)
    {
        var families = new System.Collections.Generic.List<Family>();
        // The default string comparer makes matching exact and case-sensitive; duplicate input
        // names count once.
        var nameSet = new System.Collections.Generic.HashSet<string>(familyNames);

        if (nameSet.Count == 0)
            return families;

        // Get Family elements only — not FamilySymbol types
        var allFamilies = new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>();

        foreach (var family in allFamilies)
        {
            // Several loaded families match only when their names are equal, so one configured
            // name yields at most one family per distinct name.
            if (nameSet.Contains(family.Name))
                families.Add(family);
        }

        return families;
    }

    /// <summary>
    /// Collects distinct <see cref="BuiltInCategory"/> values from all resolved
    /// tag families, so that only the categories that actually host the configured
    /// tags are affected, leaving other existing tags untouched.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BuiltInCategory> ResolveTagCategories(Document doc, RuntimeGalvotoSettings config)
    {
        var result = new System.Collections.Generic.List<BuiltInCategory>();
        var familyNames = GetConfiguredTagFamilyNames(config);
        var families = ResolveFamilies(doc, familyNames);

        var seen = new System.Collections.Generic.HashSet<BuiltInCategory>();

        foreach (var family in families)
        {
            // Families without a category are skipped rather than failing.
            if (family.FamilyCategory is { } category)
            {
                // The category id value is cast directly to BuiltInCategory.
                var bic = (BuiltInCategory)category.Id.GetIdValue();
                // The seen set keeps each category once, in the order its first family appears.
                if (seen.Add(bic))
                    result.Add(bic);
            }
        }

        return result;
    }
}
