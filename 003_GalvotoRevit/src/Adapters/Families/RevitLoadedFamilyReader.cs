/*
 * Builds a snapshot of the active Revit project's loaded families: every family name, every
 * (family, type) identity pair, and, for each requested tag group, the family types whose family
 * category is one of that group's tag categories. The public Read gets the document from the
 * context accessor and returns empty results when none is open; the static Read does the work.
 * Family data come from ProjectCensusCache, which is handed ReadFamilies as the callback to build
 * them. Per-group types go into hash sets and are then sorted by family and type name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>
/// Revit-backed <see cref="ILoadedFamilyReader"/>: one Family-collector pass buckets every candidate
/// type by the model categories its selected group tags; per group the usable types are deduplicated
/// and ordered family-then-type.
/// </summary>
public sealed class RevitLoadedFamilyReader : ILoadedFamilyReader
{
    private readonly IRevitContextAccessor _contextAccessor;

    /// <summary>Constructs the Revit loaded-family reader.</summary>
    public RevitLoadedFamilyReader(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    /// <summary>
    /// Reads the project's families and loaded tag types (via the accessor's current document);
    /// with no document open, an empty snapshot.
    /// </summary>
    public LoadedFamiliesSnapshot Read(IReadOnlyCollection<ElementGroup> tagGroups)
    {
        // ActiveUIDocument is null when no project is open; the null-conditional turns that into a
        // null document instead of a dereference error.
        Document? document = _contextAccessor.GetRequiredContext().UiApplication.ActiveUIDocument?.Document;
        if (document is not null)
        {
            return Read(document, tagGroups);
        }

        // Distinct keeps ToDictionary from throwing on a repeated group, and every requested group
        // still gets a key with an empty list, so callers can index any group they passed.
        IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectTagType>> empty = tagGroups
            .Distinct()
            .ToDictionary(group => group, _ => (IReadOnlyList<ProjectTagType>)Array.Empty<ProjectTagType>());
        return new LoadedFamiliesSnapshot(new HashSet<string>(), new HashSet<(string, string)>(), empty);
    }

    internal static LoadedFamiliesSnapshot Read(Document document, IReadOnlyCollection<ElementGroup> tagGroups)
    {
        // The deduplicated groups fix the key set of tagTypes, so the tagTypes[group] lookup
        // further down always finds its entry.
        ElementGroup[] groups = tagGroups.Distinct().ToArray();
        var tagTypes = groups.ToDictionary(
            group => group,
            _ => new HashSet<ProjectTagType>());

        // Index the groups by the model categories their tags live in.
        var candidatesByCategory = new Dictionary<long, List<ElementGroup>>();
        foreach (ElementGroup group in groups)
        {
            foreach (BuiltInCategory category in RevitProjectTagTypeReader.GetTagCategories(group))
            {
                // Converts the built-in category into the same long id form that ReadFamilies
                // stores as a family's CategoryId, so the category lookup compares like with like.
                long categoryId = RevitApiCompatibilityExtensions.GetIdValue(
                    RevitApiCompatibilityExtensions.CreateElementId(category));
                if (!candidatesByCategory.TryGetValue(categoryId, out List<ElementGroup>? categoryGroups))
                {
                    candidatesByCategory[categoryId] = categoryGroups = new List<ElementGroup>();
                }

                // If a group's tag categories repeat, this keeps the group from being listed twice
                // under one category id.
                if (!categoryGroups.Contains(group))
                {
                    categoryGroups.Add(group);
                }
            }
        }

        var families = new HashSet<string>();
        var types = new HashSet<(string Family, string Type)>();
        // Every family adds its name and all its type identities to the project-wide sets, whether
        // or not any group tags its category.
        foreach (FamilyEntry loaded in ProjectCensusCache.GetFamilies(document, () => ReadFamilies(document)).Families)
        {
            families.Add(loaded.Name);
            foreach (string typeName in loaded.TypeNames)
            {
                types.Add(RevitTypeNames.Identity(loaded.Name, typeName));
            }

            // Families with no category, or with a category no group tags, stop here and appear
            // only in the project-wide sets.
            if (loaded.CategoryId is not { } categoryId
                || !candidatesByCategory.TryGetValue(categoryId, out List<ElementGroup>? loadedGroups))
            {
                continue;
            }

            foreach (ElementGroup group in loadedGroups)
            {
                // The source is chosen per group, so one family type can appear in several groups
                // with different sources.
                ProjectTagTypeSource source = FabricationTypeNames.IsFabricationGroup(group)
                    ? ProjectTagTypeSource.Fabrication
                    : ProjectTagTypeSource.Standard;
                HashSet<ProjectTagType> groupTypes = tagTypes[group];
                foreach (string typeName in loaded.TypeNames)
                {
                    (string family, string type) = RevitTypeNames.Identity(loaded.Name, typeName);
                    // Pairs with an empty family or type part stay in the project-wide types set
                    // but are left out of every group list.
                    if (family.Length > 0 && type.Length > 0)
                    {
                        groupTypes.Add(new ProjectTagType(family, type, source));
                    }
                }
            }
        }

        // Ordinal comparison keeps the order culture-independent; for example "Tag B" sorts before
        // "tag A" because uppercase letters have lower code points.
        IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectTagType>> ordered = tagTypes.ToDictionary(
            entry => entry.Key,
            entry => (IReadOnlyList<ProjectTagType>)entry.Value
                .OrderBy(type => type.FamilyName, StringComparer.Ordinal)
                .ThenBy(type => type.TypeName, StringComparer.Ordinal)
                .ToArray());

        return new LoadedFamiliesSnapshot(families, types, ordered);
    }

    /// <summary>
    /// One whole-project pass over every Family — each family's name, host-category id and type
    /// names, plus the ids of all families and their types.
    /// </summary>
    private static FamilyCensus ReadFamilies(Document document)
    {
        var families = new List<FamilyEntry>();
        var loadedIds = new HashSet<long>();
        using var collector = new FilteredElementCollector(document).OfClass(typeof(Family));
        foreach (Element element in collector)
        {
            // loadedIds collects family ids and their type ids together in one set.
            loadedIds.Add(RevitApiCompatibilityExtensions.GetIdValue(element.Id));

            var typeNames = new List<string>();
            foreach (ElementId typeId in ((Family)element).GetFamilySymbolIds())
            {
                loadedIds.Add(RevitApiCompatibilityExtensions.GetIdValue(typeId));
                // A type id whose element is not a FamilySymbol still adds its id but gives no
                // type name.
                if (document.GetElement(typeId) is FamilySymbol symbol)
                {
                    typeNames.Add(symbol.Name);
                }
            }

            families.Add(new FamilyEntry(
                element.Name,
                ((Family)element).FamilyCategory?.Id is { } categoryIdValue
                    ? RevitApiCompatibilityExtensions.GetIdValue(categoryIdValue)
                    : null,
                typeNames));
        }

        return new FamilyCensus(families, ReadOnlySetHelper.Create(loadedIds));
    }
}
