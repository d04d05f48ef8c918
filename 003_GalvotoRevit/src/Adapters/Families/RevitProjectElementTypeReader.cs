/*
 * Lists, for each requested element group, the family and type identities found in the active
 * Revit document. Each identity is tagged Standard or Fabrication and carries how many of its
 * instances sit in the active view. The batch Read maps groups to built-in categories and pulls
 * standard element types and a fabrication census through ProjectCensusCache. It then counts
 * active-view instances per identity and builds deduplicated, ordinally sorted rows per group.
 * When asked, MergeLinkedTypes reads each linked document the same way without caching and folds
 * its rows into the host result, summing usage counts where an identity is already present.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Adapters.Families;

public sealed class RevitProjectElementTypeReader : IProjectElementTypeReader
{
    private readonly IRevitContextAccessor _contextAccessor;

    public RevitProjectElementTypeReader(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    /// <summary>
    /// Single-group form of the batch read; the batch result holds an entry for every distinct
    /// requested group, so the fallback only guards the lookup.
    /// </summary>
    public IReadOnlyList<ProjectElementType> Read(ElementGroup group)
    {
        return Read([group]).TryGetValue(group, out var result)
            ? result
            : Array.Empty<ProjectElementType>();
    }

    public IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectElementType>> Read(
        IReadOnlyList<ElementGroup> groups,
        bool includeLinkedDuctTypes = false)
    {
        var context = _contextAccessor.GetRequiredContext();
        // ActiveUIDocument can be null when nothing is open, in which case both the document and
        // the view come out null.
        var document = context.UiApplication.ActiveUIDocument?.Document;
        var activeView = context.UiApplication.ActiveUIDocument?.ActiveView;
        // Duplicate groups are removed first because the ToDictionary calls below throw on
        // repeated keys.
        var requestedGroups = groups.Distinct().ToArray();
        // Without a document every group maps to an empty list and linked documents are not read
        // either.
        if (document is null)
        {
            return requestedGroups.ToDictionary(
                group => group,
                _ => (IReadOnlyList<ProjectElementType>)Array.Empty<ProjectElementType>());
        }

        // Several groups can share a category: the three fabrication groups all map to fabrication
        // ductwork.
        var categoriesByGroup = requestedGroups.ToDictionary(
            group => group,
            group => GetElementCategories(group)
                .Select(category => category.CreateElementId())
                .ToHashSet());
        // The union of all groups' categories feeds one active-view collector instead of one per
        // group.
        var requestedCategories = categoriesByGroup.Values
            .SelectMany(categories => categories)
            .ToHashSet();
        var includeFabrication = requestedGroups.Any(FabricationTypeNames.IsFabricationGroup);
        // Only non-fabrication categories go into the standard census, which is cached per
        // document under a key built from the sorted category ids.
        var standardCategories = StandardCategories(requestedGroups, categoriesByGroup);
        var standardTypes = standardCategories.Count == 0
            ? Array.Empty<StandardTypeEntry>()
            : ProjectCensusCache.GetStandardTypes(
                document,
                CategoriesKey(standardCategories),
                () => ReadStandardTypes(document, standardCategories)).Entries;
        // The census is read only when a fabrication group is requested; BuildRows dereferences it
        // for exactly those groups.
        var fabricationCensus = includeFabrication
            ? ProjectCensusCache.GetFabrication(
                document,
                () => FabricationCensus.Read(document))
            : null;
        // Each group later picks its own elements out of this shared list by category id; no
        // collector is built without a view or without categories.
        var activeViewElements = ReadCategorizedElements(activeView is null || requestedCategories.Count == 0
            ? new List<Element>()
            : new FilteredElementCollector(document, activeView.Id)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(requestedCategories))
                .ToElements()
                .ToList());
        // This name memo is shared by every group in the loop, and ReadActiveViewUsageCounts adds
        // to it as it resolves type ids.
        var typeNamesById = ProjectCensusCache.TypeNames(document);
        var result = new Dictionary<ElementGroup, IReadOnlyList<ProjectElementType>>();
        foreach (var group in requestedGroups)
        {
            var categories = categoriesByGroup[group];
            var activeViewUsageCounts = ReadActiveViewUsageCounts(
                document,
                group,
                categories,
                activeViewElements,
                typeNamesById,
                fabricationCensus?.Context);
            // Rows missing a family or type name are dropped, Distinct relies on record equality,
            // and the sort is ordinal by family then type.
            result[group] = BuildRows(group, categories, standardTypes, fabricationCensus, activeViewUsageCounts)
                .Where(type => type.FamilyName.Length > 0 && type.TypeName.Length > 0)
                .Distinct()
                .OrderBy(type => type.FamilyName, StringComparer.Ordinal)
                .ThenBy(type => type.TypeName, StringComparer.Ordinal)
                .ToList();
        }

        // Fold types from linked documents in only when the caller asks for them.
        if (includeLinkedDuctTypes && requestedGroups.Length > 0 && requestedCategories.Count > 0)
            MergeLinkedTypes(document, activeView, requestedGroups, categoriesByGroup, requestedCategories, result);

        return result;
    }

    // Fold linked-document entries into the host-read dictionary in place.
    private static void MergeLinkedTypes(
        Document host,
        View? activeView,
        ElementGroup[] requestedGroups,
        IReadOnlyDictionary<ElementGroup, HashSet<ElementId>> categoriesByGroup,
        HashSet<ElementId> requestedCategories,
        Dictionary<ElementGroup, IReadOnlyList<ProjectElementType>> result)
    {
        // Exits early when the application holds no linked document at all, skipping the link
        // collector.
        if (!host.Application.Documents.Cast<Document>().Any(document => document.IsLinked))
            return;

        using var linkCollector = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance));
        // Several link instances can point at one document, so Distinct makes each linked document
        // read only once; unloaded links give no document and are dropped by OfType.
        var linkedDocuments = linkCollector.OfType<RevitLinkInstance>()
            .Select(link => link.GetLinkDocument())
            .OfType<Document>()
            .Distinct()
            .ToArray();
        if (linkedDocuments.Length == 0)
            return;

        // Mirrors the host decision so each linked census is read only when a fabrication group
        // needs it.
        var includeFabrication = requestedGroups.Any(FabricationTypeNames.IsFabricationGroup);

        // Dedupe against what the host already contributes.
        var rowsByGroup = requestedGroups.ToDictionary(
            group => group,
            group => result[group].ToDictionary(
                type => (type.FamilyName, type.TypeName, type.Source)));

        // Linked elements visible in the active view feed the linked usage counts.
        var linkedActiveViewElementsByDocument = new Dictionary<Document, List<Element>>();
        // Usage counts come only from link instances shown in the active view whose source plan
        // can be read; elements hidden in the source are left out.
        if (activeView is not null && LinkedDuctPlan.SupportsHost(activeView))
        {
            using var hostLinkCollector = new FilteredElementCollector(host, activeView.Id)
                .OfClass(typeof(RevitLinkInstance));
            foreach (var hostLink in hostLinkCollector.OfType<RevitLinkInstance>())
            {
                if (!LinkedDuctPlan.TryRead(hostLink, activeView, out var sourcePlan))
                    continue;
                using var elements = sourcePlan!.Collect()
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(requestedCategories));
                var visible = elements
                    .Where(element => !sourcePlan.IsElementHiddenInSource(element))
                    .ToList();
                if (visible.Count == 0)
                    continue;
                // Instances of the same link pool into one list per source document, so elements
                // seen through two instances are counted twice.
                if (!linkedActiveViewElementsByDocument.TryGetValue(sourcePlan.Source, out var existing))
                    linkedActiveViewElementsByDocument[sourcePlan.Source] = existing = [];
                existing.AddRange(visible);
            }
        }

        var standardCategories = StandardCategories(requestedGroups, categoriesByGroup);
        foreach (var linkedDocument in linkedDocuments)
        {
            // Linked reads bypass ProjectCensusCache and are redone on every call.
            var standardTypes = standardCategories.Count == 0
                ? Array.Empty<StandardTypeEntry>()
                : ReadStandardTypes(linkedDocument, standardCategories).Entries;
            var fabricationCensus = includeFabrication ? FabricationCensus.Read(linkedDocument) : null;
            // A fresh memo per linked document is needed because element ids only mean something
            // inside their own document; reusing the host memo would return host names for linked
            // ids.
            var typeNamesById = new Dictionary<ElementId, (string FamilyName, string TypeName)>();
            var activeViewElements = ReadCategorizedElements(
                linkedActiveViewElementsByDocument.TryGetValue(linkedDocument, out var elements)
                    ? elements
                    : []);

            foreach (var group in requestedGroups)
            {
                var categories = categoriesByGroup[group];
                var usageCounts = ReadActiveViewUsageCounts(
                    linkedDocument,
                    group,
                    categories,
                    activeViewElements,
                    typeNamesById,
                    fabricationCensus?.Context);
                var rows = BuildRows(group, categories, standardTypes, fabricationCensus, usageCounts);
                var byIdentity = rowsByGroup[group];

                // Stands in for the host path's Distinct: each linked document contributes an
                // identity at most once per group, so its usage is not added twice.
                var batchKeys = new HashSet<(string, string, ProjectElementTypeSource)>();
                foreach (var row in rows)
                {
                    if (row.FamilyName.Length == 0 || row.TypeName.Length == 0)
                        continue;
                    var key = (row.FamilyName, row.TypeName, row.Source);
                    if (!batchKeys.Add(key))
                        continue;

                    // Example: host row with count 2 and linked row with count 3 become one row
                    // with count 5. Rows added from an earlier linked document are in byIdentity
                    // too, so later links add to them as well.
                    if (byIdentity.TryGetValue(key, out var existing))
                    {
                        // Both documents declare this identity; add the linked usage to it.
                        if (row.ActiveViewUsageCount > 0)
                            byIdentity[key] = existing with
                            {
                                ActiveViewUsageCount = existing.ActiveViewUsageCount + row.ActiveViewUsageCount,
                            };
                        // A linked row with zero usage leaves the existing row unchanged.
                        continue;
                    }

                    // Identities only the linked document declares are added as they are.
                    byIdentity.Add(key, row);
                }
            }
        }

        // Dictionary order is not sorted, so each group is re-sorted to match the host path's
        // ordering.
        foreach (var group in requestedGroups)
            result[group] = rowsByGroup[group].Values
                .OrderBy(type => type.FamilyName, StringComparer.Ordinal)
                .ThenBy(type => type.TypeName, StringComparer.Ordinal)
                .ToList();
    }

    /// <summary>
    /// Standard groups take census entries whose category belongs to the group and carry no display
    /// type name. Fabrication groups take census rows. Every row gets its active-view count from
    /// usageCounts, or 0.
    /// </summary>
    private static IEnumerable<ProjectElementType> BuildRows(
        ElementGroup group,
        ISet<ElementId> categories,
        IReadOnlyList<StandardTypeEntry> standardTypes,
        FabricationCensus? fabricationCensus,
        IReadOnlyDictionary<(string FamilyName, string TypeName, ProjectElementTypeSource Source), int> usageCounts)
    {
        if (!FabricationTypeNames.IsFabricationGroup(group))
        {
            return standardTypes
                .Where(type => categories.Contains(type.CategoryId))
                .Select(type => new ProjectElementType(
                    type.FamilyName,
                    type.TypeName,
                    null,
                    ProjectElementTypeSource.Standard,
                    ResolveActiveViewUsageCount(
                        usageCounts,
                        type.FamilyName,
                        type.TypeName,
                        ProjectElementTypeSource.Standard)));
        }

        // Straight census rows go to FabricationDuct, the rest go to both fitting and accessory,
        // so those two groups receive the same rows.
        var rows = group switch
        {
            ElementGroup.FabricationDuct => fabricationCensus!.Rows(true),
            ElementGroup.FabricationDuctFitting or ElementGroup.FabricationDuctAccessory =>
                fabricationCensus!.Rows(false),
            _ => Array.Empty<FabricationRow>(),
        };

        return rows.Select(row => new ProjectElementType(
            row.FamilyName,
            row.TypeName,
            row.DisplayTypeName,
            ProjectElementTypeSource.Fabrication,
            ResolveActiveViewUsageCount(
                usageCounts,
                row.FamilyName,
                row.TypeName,
                ProjectElementTypeSource.Fabrication)));
    }

    /// <summary>
    /// Union of category ids for the non-fabrication groups only; fabrication categories are
    /// handled by the fabrication census.
    /// </summary>
    private static HashSet<ElementId> StandardCategories(
        IReadOnlyList<ElementGroup> requestedGroups,
        IReadOnlyDictionary<ElementGroup, HashSet<ElementId>> categoriesByGroup) =>
        requestedGroups
            .Where(group => !FabricationTypeNames.IsFabricationGroup(group))
            .SelectMany(group => categoriesByGroup[group])
            .ToHashSet();

    /// <summary>
    /// Ids are sorted so the same set gives the same cache key whatever its enumeration order, for
    /// example ids 7 and 3 both give "3,7".
    /// </summary>
    private static string CategoriesKey(IEnumerable<ElementId> categories) =>
        string.Join(",", categories.Select(category => category.GetIdValue()).OrderBy(id => id));

    private static StandardTypeCensus ReadStandardTypes(
        Document document,
        HashSet<ElementId> standardCategories)
    {
        var values = new List<StandardTypeEntry>();
        // Every id the collector yields is recorded, including elements skipped below for not
        // being an ElementType or lacking a category.
        var typeIds = new HashSet<long>();
        using var collector = new FilteredElementCollector(document)
            .WherePasses(new ElementMulticategoryFilter(standardCategories))
            .WhereElementIsElementType();
        foreach (var element in collector)
        {
            typeIds.Add(element.Id.GetIdValue());
            if (element is not ElementType type || type.Category?.Id is not { } categoryId)
                continue;
            var (familyName, typeName) = RevitTypeNames.Identity(type);
            values.Add(new StandardTypeEntry(categoryId, familyName, typeName));
        }

        return new StandardTypeCensus(
            values,
            ReadOnlySetHelper.Create(typeIds),
            ReadOnlySetHelper.Create(standardCategories.Select(category => category.GetIdValue()).ToHashSet()));
    }

    /// <summary>
    /// Reads each element's category id once up front; elements with no category are dropped and so
    /// never count toward usage.
    /// </summary>
    private static IReadOnlyList<CategorizedElement> ReadCategorizedElements(
        IReadOnlyList<Element> elements)
    {
        var result = new List<CategorizedElement>(elements.Count);
        foreach (var element in elements)
        {
            if (element.Category?.Id is not { } categoryId)
                continue;
            result.Add(new CategorizedElement(categoryId, element));
        }
        return result;
    }

    private readonly record struct CategorizedElement(ElementId CategoryId, Element Element);

    /// <summary>
    /// Groups without a mapping get an empty list, which later yields no rows and no usage counts
    /// for them.
    /// </summary>
    internal static IReadOnlyList<BuiltInCategory> GetElementCategories(ElementGroup group)
    {
        return group switch
        {
            ElementGroup.Duct =>
                [BuiltInCategory.OST_DuctCurves],
            ElementGroup.FabricationDuct or
            ElementGroup.FabricationDuctFitting or
            ElementGroup.FabricationDuctAccessory =>
                [BuiltInCategory.OST_FabricationDuctwork],
            ElementGroup.FlexDuct =>
                [BuiltInCategory.OST_FlexDuctCurves],
            ElementGroup.DuctFitting =>
                [BuiltInCategory.OST_DuctFitting],
            ElementGroup.DuctAccessory =>
                [BuiltInCategory.OST_DuctAccessory],
            ElementGroup.AirTerminal =>
                [BuiltInCategory.OST_DuctTerminal],
            ElementGroup.MechanicalEquipment =>
                [BuiltInCategory.OST_MechanicalEquipment],
            ElementGroup.GenericModel =>
                [BuiltInCategory.OST_GenericModel],
            ElementGroup.DuctInsulation =>
                [BuiltInCategory.OST_DuctInsulations],
            ElementGroup.Pipe =>
                [BuiltInCategory.OST_PipeCurves],
            ElementGroup.PipeFitting =>
                [BuiltInCategory.OST_PipeFitting],
            ElementGroup.PipeAccessory =>
                [BuiltInCategory.OST_PipeAccessory],
            ElementGroup.PipeInsulation =>
                [BuiltInCategory.OST_PipeInsulations],
            _ => Array.Empty<BuiltInCategory>()
        };
    }

    private static int ResolveActiveViewUsageCount(
        IReadOnlyDictionary<(string FamilyName, string TypeName, ProjectElementTypeSource Source), int> usageCounts,
        string familyName,
        string typeName,
        ProjectElementTypeSource source)
    {
        // Null names become empty strings so the key takes the same form as the keys built while
        // counting.
        var key = (familyName ?? string.Empty, typeName ?? string.Empty, source);
        return usageCounts.TryGetValue(key, out var count) ? count : 0;
    }

    private static IReadOnlyDictionary<(string FamilyName, string TypeName, ProjectElementTypeSource Source), int> ReadActiveViewUsageCounts(
        Document document,
        ElementGroup group,
        ISet<ElementId> categories,
        IReadOnlyList<CategorizedElement> activeViewElements,
        IDictionary<ElementId, (string FamilyName, string TypeName)> typeNamesById,
        FabricationIdentityNameContext? fabricationIdentityContext = null)
    {
        // A group without categories cannot match any element, so it gets an empty count map.
        if (categories.Count == 0)
            return new Dictionary<(string FamilyName, string TypeName, ProjectElementTypeSource Source), int>();

        var counts = new Dictionary<(string FamilyName, string TypeName, ProjectElementTypeSource Source), int>();
        // Each element of the group's categories adds one to its identity, so three ducts of one
        // type give that identity a count of 3.
        foreach (var (categoryId, element) in activeViewElements)
        {
            if (!categories.Contains(categoryId))
                continue;

            var (familyName, typeName, source) = ResolveProjectElementType(
                document,
                group,
                element,
                typeNamesById,
                fabricationIdentityContext);
            // Elements whose identity cannot be resolved, including fabrication parts rejected
            // below, are not counted.
            if (familyName.Length == 0 || typeName.Length == 0)
                continue;

            var key = (familyName, typeName, source);
            counts.TryGetValue(key, out var count);
            counts[key] = count + 1;
        }

        return counts;
    }

    private static (string FamilyName, string TypeName, ProjectElementTypeSource Source) ResolveProjectElementType(
        Document document,
        ElementGroup group,
        Element element,
        IDictionary<ElementId, (string FamilyName, string TypeName)>? typeNamesById = null,
        FabricationIdentityNameContext? fabricationIdentityContext = null)
    {
        if (FabricationTypeNames.IsFabricationGroup(group) && element is FabricationPart fabricationPart)
        {
            // A fabrication part counts only if the census context has it registered and its
            // straightness matches the group: straight parts under FabricationDuct, others under
            // fitting or accessory.
            if (fabricationIdentityContext is null ||
                !fabricationIdentityContext.TryGetRegisteredPart(fabricationPart.Id, out var descriptor) ||
                descriptor.IsStraight != (group == ElementGroup.FabricationDuct))
            {
                return (string.Empty, string.Empty, ProjectElementTypeSource.Fabrication);
            }

            // The descriptor's service is used as the family name, and the type name comes from
            // the census context.
            return (
                descriptor.Service,
                fabricationIdentityContext.ResolveTypeName(descriptor) ?? string.Empty,
                ProjectElementTypeSource.Fabrication
            );
        }

        // Non-fabrication elements, and elements that are not fabrication parts, resolve through
        // their type. They are keyed Standard, so in a fabrication group they match no row.
        var typeId = element.GetTypeId();
        if (typeNamesById is not null && typeNamesById.TryGetValue(typeId, out var cachedType))
            return (cachedType.FamilyName, cachedType.TypeName, ProjectElementTypeSource.Standard);

        // The resolved names are memoized even when empty, so each type id is looked up in the
        // document once per memo.
        var (familyName, typeName) = RevitTypeNames.Identity(document.GetElement(typeId) as ElementType);
        if (typeNamesById is not null)
            typeNamesById[typeId] = (familyName, typeName);
        return (familyName, typeName, ProjectElementTypeSource.Standard);
    }
}
