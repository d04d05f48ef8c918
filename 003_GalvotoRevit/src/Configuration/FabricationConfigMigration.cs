/*
 * Expands a config's legacy all-names fabrication rule into explicit selectors, using the
 * fabrication duct, fitting and accessory types found in the model. One overload reads the types
 * live through a reader and the other takes them from a captured snapshot. Both turn the types
 * into facts through FabricationFacts and pass them to FabricationSelectorMigration. The config
 * comes back unchanged when it has no legacy rule or no types are found.
 */
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.MappingCascade;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// Merges fabrication type names from the active design model's project census into configs
/// that opt into a single legacy all-names rule.
/// </summary>
internal static class FabricationConfigMigration
{
    /// <summary>
    /// The three groups asked for in the live read, and the groups kept from a snapshot. Their
    /// order sets the order of the collected facts.
    /// </summary>
    private static readonly ElementGroup[] FabricationGroups = { ElementGroup.FabricationDuct, ElementGroup.FabricationDuctFitting, ElementGroup.FabricationDuctAccessory };

    public static TagMappingConfiguration? ExpandLegacyRows(
        TagMappingConfiguration? config,
        IProjectElementTypeReader projectElementTypeReader)
    {
        if (config is null)
        {
            return null;
        }

        if (!FabricationSelectorMigration.ContainsLegacyFabricationTypeNames(config))
        {
            return config;
        }

        List<ProjectElementTypeFact> facts;
        // Any failure while reading the model leaves the config as it was, so a census error never
        // stops the config from loading.
        try
        {
            facts = ReadFabricationCensus(projectElementTypeReader);
        }
        catch (Exception)
        {
            return config;
        }

        // With no fabrication types in the model there is nothing to expand the legacy rule into.
        if (facts.Count == 0)
        {
            return config;
        }

        return FabricationSelectorMigration.ExpandLegacyFabricationSelectors(config, facts);
    }

    public static TagMappingConfiguration? ExpandLegacyRows(
        TagMappingConfiguration? config,
        ProjectSnapshot snapshot)
    {
        Guard.ThrowIfNull(snapshot);
        // A null config is returned as null. When the snapshot's facts are not known, the config
        // is returned untouched.
        if (config is null || !snapshot.Facts.IsKnown)
        {
            return config;
        }

        if (!FabricationSelectorMigration.ContainsLegacyFabricationTypeNames(config))
        {
            return config;
        }

        var facts = FabricationFacts(snapshot.ElementTypesByGroup);
        return facts.Count == 0
            ? config
            : FabricationSelectorMigration.ExpandLegacyFabricationSelectors(config, facts);
    }

    private static List<ProjectElementTypeFact> ReadFabricationCensus(IProjectElementTypeReader reader) =>
        FabricationFacts(
                reader.Read(FabricationGroups));

    private static List<ProjectElementTypeFact> FabricationFacts(
        IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectElementType>> elementTypesByGroup)
    {
        var facts = new List<ProjectElementTypeFact>();
        // Only the fabrication groups are read, in that order; groups absent from the
        // dictionary are skipped.
        foreach (var group in FabricationGroups)
        {
            if (!elementTypesByGroup.TryGetValue(group, out var types))
            {
                continue;
            }

            facts.AddRange(
                types.Select(type => new ProjectElementTypeFact(group, type.FamilyName, type.TypeName)));
        }

        return facts;
    }
}
