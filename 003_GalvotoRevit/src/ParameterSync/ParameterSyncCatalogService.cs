/*
 * Reads from the active Revit document the scope catalog and the parameter options for parameter
 * sync. For a catalog, project element types of a group are turned into primary and secondary
 * scope keys and passed to the catalog builder. For parameter options, the scoped elements are
 * grouped by secondary key. Within each group only the parameters present on every element are
 * kept. The groups' results are then merged, and each option records the secondary keys where it
 * is missing. Both methods return empty results when there is no document or no active view.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.ParameterSync;

internal sealed class ParameterSyncCatalogService : IParameterSyncCatalogService
{
    private readonly IRevitContextAccessor _contextAccessor;
    private readonly IProjectElementTypeReader _projectElementTypeReader;

    public ParameterSyncCatalogService(
        IRevitContextAccessor contextAccessor,
        IProjectElementTypeReader projectElementTypeReader)
    {
        _contextAccessor = contextAccessor;
        _projectElementTypeReader = projectElementTypeReader;
    }

    public IReadOnlyList<ParameterSyncRevitElementGroupOption> ReadRevitElementGroups() => ParameterSyncModel.RevitGroups;

    public ParameterSyncScopeCatalog ReadScopeCatalog(ParameterSyncRevitElementGroup revitGroup)
    {
        var context = _contextAccessor.GetRequiredContext();
        if (context.Document is null || context.UiDocument?.ActiveView is null)
        {
            return ParameterSyncScopeCatalog.Empty(revitGroup);
        }

        var members = new List<ParameterSyncScopeMember>();
        foreach (var type in ReadProjectTypes(revitGroup))
        {
            // Types whose family and type names do not project to a primary and secondary key pair
            // are left out of the catalog.
            if (ParameterSyncScopeAxes.Project(revitGroup, type.FamilyName, type.TypeName) is not (var primaryKey, var secondaryKey))
            {
                continue;
            }

            var isFabricationDuctwork = revitGroup == ParameterSyncRevitElementGroup.FabricationDuctwork;
            // The display type name is used unless it is blank, in which case the plain type name
            // is used.
            var rawTypeName = string.IsNullOrWhiteSpace(type.DisplayTypeName) ? type.TypeName : type.DisplayTypeName;
            members.Add(new ParameterSyncScopeMember(
                type.FamilyName,
                type.TypeName,
                primaryKey,
                primaryKey,
                secondaryKey,
                isFabricationDuctwork ? secondaryKey : rawTypeName,
                type.ActiveViewUsageCount));
        }

        return ParameterSyncScopeCatalog.Build(revitGroup, members);
    }

    public IReadOnlyList<ParameterSyncParameterCoverage> ReadParameterOptions(ParameterSyncScopeSelection selection)
    {
        var context = _contextAccessor.GetRequiredContext();
        var document = context.Document;
        var activeView = context.UiDocument?.ActiveView;
        if (document is null || activeView is null)
        {
            return [];
        }

        var elementsBySecondary = ParameterSyncRuntimeHelpers.ReadScopedElementsBySecondary(document, activeView, selection);
        if (elementsBySecondary.Count == 0)
        {
            return [];
        }

        // Each secondary key maps to the parameters shared by all of its elements.
        var parametersBySecondary = elementsBySecondary.ToDictionary(
            entry => entry.Key,
            entry => IntersectParameters(entry.Value, selection.RevitGroup),
            StringComparer.Ordinal);
        var options = new Dictionary<string, ParameterSyncParameterOption>(StringComparer.Ordinal);
        foreach (var parameters in parametersBySecondary.Values)
        {
            foreach (var parameter in parameters)
            {
                // This is a union across secondary groups. A parameter stays writable only if it
                // is writable in every group that has it, so writable in one group and read-only
                // in another yields read-only.
                options[parameter.Key] = options.TryGetValue(parameter.Key, out var existing)
                    ? existing with { IsWritable = existing.IsWritable && parameter.Value.IsWritable }
                    : parameter.Value;
            }
        }

        // Secondary keys are sorted ignoring case, so each option's list of missing secondaries
        // comes out in a stable order.
        var secondaryOrder = parametersBySecondary.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase).ToArray();
        // Options are sorted by display name ignoring case, and ties are broken by stable key.
        return options.Select(entry => new ParameterSyncParameterCoverage(
                entry.Value,
                secondaryOrder.Where(secondary => !parametersBySecondary[secondary].ContainsKey(entry.Key)).ToArray()))
            .OrderBy(coverage => coverage.Option.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(coverage => coverage.Option.Identity.StableKey, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Intersects the parameters of the given elements by stable key, and a parameter is kept as
    /// writable only when every element allows writing it. An empty element list gives an empty
    /// dictionary.
    /// </summary>
    private static Dictionary<string, ParameterSyncParameterOption> IntersectParameters(
        IReadOnlyList<Autodesk.Revit.DB.Element> elements,
        ParameterSyncRevitElementGroup group)
    {
        Dictionary<string, ParameterSyncParameterOption>? result = null;
        foreach (var element in elements)
        {
            // When one element has several parameters with the same stable key, the first one is
            // kept, and it counts as writable only if all of them are.
            var current = ParameterSyncRuntimeHelpers.ReadVisibleInstanceParameters(element, group)
                .GroupBy(parameter => parameter.Identity.StableKey, StringComparer.Ordinal)
                .ToDictionary(
                    grouping => grouping.Key,
                    grouping => grouping.First() with { IsWritable = grouping.All(option => option.IsWritable) },
                    StringComparer.Ordinal);
            if (result is null)
            {
                result = current;
                continue;
            }

            // The keys are copied to an array first because entries are removed and replaced while
            // the loop runs.
            foreach (var key in result.Keys.ToArray())
            {
                if (!current.TryGetValue(key, out var parameter)) result.Remove(key);
                else result[key] = result[key] with { IsWritable = result[key].IsWritable && parameter.IsWritable };
            }
        }

        return result ?? new Dictionary<string, ParameterSyncParameterOption>(StringComparer.Ordinal);
    }

    private IReadOnlyList<ProjectElementType> ReadProjectTypes(ParameterSyncRevitElementGroup revitGroup)
    {
        // Fabrication ductwork has no single element group of its own, so its types are read from
        // both the duct and pipe groups.
        return revitGroup == ParameterSyncRevitElementGroup.FabricationDuctwork
            ? ReadFabricationProjectTypes()
            : _projectElementTypeReader.Read(ParameterSyncRuntimeHelpers.ToElementGroup(revitGroup));
    }

    private IReadOnlyList<ProjectElementType> ReadFabricationProjectTypes()
    {
        var groups = new[] { ElementGroup.Duct, ElementGroup.Pipe };
        var elementTypesByGroup = _projectElementTypeReader.Read(groups);
        // Duct types come before pipe types. A group missing from the reader's result contributes
        // nothing, and equal entries are kept only once.
        return groups
            .SelectMany(group => elementTypesByGroup.TryGetValue(group, out var elementTypes)
                ? elementTypes
                : Array.Empty<ProjectElementType>())
            .Distinct()
            .ToArray();
    }
}
