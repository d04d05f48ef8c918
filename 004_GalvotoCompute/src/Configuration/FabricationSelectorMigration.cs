using Galvoto.Compute.Configuration.MappingCascade;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Desktop-side migration for configuration documents that still ship legacy duct /
/// conduit / flex-air-duct type-name selectors.
/// </summary>
/// <remarks>
/// <para>
/// <b>Observed-type safety.</b> The migration resolves every legacy member type against the
/// project's observed <i>modern</i> member types:
/// <list type="bullet">
///   <item>A selector type name equal to a legacy spelling is expanded into one exact selector
///   per observed modern member type, in ordinal order.</item>
///   <item>When no observed modern member type exists for a legacy spelling, the spelling is
///   kept unchanged.</item>
/// </list>
/// </para>
/// <para>
/// This is a pure function: no I/O.
/// </para>
/// </remarks>
public static class FabricationSelectorMigration
{
    /// <summary>
    /// Returns true when any fabrication group selector contains a legacy fabrication type name.
    /// </summary>
    public static bool ContainsLegacyFabricationTypeNames(TagMappingConfiguration config)
    {
        // An empty group list cannot hold a legacy selector, so the scan is skipped.
        if (config.Groups.Count == 0)
        {
            return false;
        }

        foreach (var group in config.Groups)
        {
            // Groups whose name does not parse (case-insensitively) or is not a fabrication group
            // are never migrated, so they never count here.
            if (!Enum.TryParse<ElementGroup>(group.ElementGroup, ignoreCase: true, out var elementGroup)
                || !FabricationTypeNames.IsFabricationGroup(elementGroup))
            {
                continue;
            }

            foreach (var instance in group.Instances)
            {
                foreach (var selector in instance.ElementFamilySelectors)
                {
                    // One legacy spelling anywhere in a fabrication selector is enough to report
                    // that migration is due.
                    if (selector.ElementFamilies.Any(family =>
                            family.ElementFamilyTypeNames.Any(FabricationTypeNames.IsLegacyFabricationTypeName)))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the observed-type-safe migrated copy of <paramref name="config"/>, or the same
    /// instance unchanged when no selector needs to be expanded.
    /// </summary>
    /// <param name="projectElementTypes">
    /// Observed project element types used to expand legacy spellings into exact modern selectors.
    /// Pass an empty list to preserve legacy fabrication spellings.
    /// </param>
    public static TagMappingConfiguration ExpandLegacyFabricationSelectors(
        TagMappingConfiguration config,
        IReadOnlyList<ProjectElementTypeFact> projectElementTypes)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(projectElementTypes);

        // Without groups or observed types nothing can expand, so the same instance comes back and
        // legacy spellings stay as written.
        if (config.Groups.Count == 0 || projectElementTypes.Count == 0)
        {
            return config;
        }

        // Index observed fabrication member types by (group, family, legacy spelling).
        var observedByLegacyKey = new Dictionary<(ElementGroup, string Family, string LegacyTypeName), SortedSet<string>>();
        foreach (var fact in projectElementTypes)
        {
            if (!FabricationTypeNames.IsFabricationGroup(fact.Group))
            {
                continue;
            }

            // Observed types with no legacy spelling cannot be the target of an expansion.
            var legacy = FabricationTypeNames.TryGetLegacyFabricationTypeName(fact.TypeName);
            if (legacy is null)
            {
                continue;
            }

            var key = (fact.Group, fact.FamilyName, legacy);
            if (!observedByLegacyKey.TryGetValue(key, out var modernTypes))
            {
                // The ordinal sorted set deduplicates the expanded names and gives them a stable
                // order, whatever the order of the facts.
                observedByLegacyKey[key] = modernTypes = new SortedSet<string>(StringComparer.Ordinal);
            }

            modernTypes.Add(fact.TypeName);
        }

        // No observed fabrication type maps back to a legacy spelling, so no selector can change.
        if (observedByLegacyKey.Count == 0)
        {
            return config;
        }

        var changed = false;
        var groups = new List<GroupMapping>(config.Groups.Count);

        foreach (var group in config.Groups)
        {
            if (!Enum.TryParse<ElementGroup>(group.ElementGroup, ignoreCase: true, out var elementGroup)
                || !FabricationTypeNames.IsFabricationGroup(elementGroup))
            {
                // Non-fabrication and unparseable groups are carried over by reference.
                groups.Add(group);
                continue;
            }

            var instances = new List<InstanceMapping>(group.Instances.Count);
            foreach (var instance in group.Instances)
            {
                var instanceChanged = false;
                var selectors = new List<ElementFamilySelector>(instance.ElementFamilySelectors.Count);
                foreach (var selector in instance.ElementFamilySelectors)
                {
                    var selectorChanged = false;
                    // ToList runs the projection at once, so selectorChanged is final before it is
                    // read below.
                    var families = selector.ElementFamilies.Select(family =>
                    {
                        var expanded = ExpandFamilyTypeNames(elementGroup, family, observedByLegacyKey, out var familyChanged);
                        selectorChanged |= familyChanged;
                        return expanded;
                    }).ToList();

                    instanceChanged |= selectorChanged;

                    // Unchanged selectors and instances keep their original references, so a run
                    // with no expansion returns the input config itself.
                    selectors.Add(selectorChanged ? selector with { ElementFamilies = families } : selector);
                }

                instances.Add(instanceChanged ? instance with { ElementFamilySelectors = selectors } : instance);
                changed |= instanceChanged;
            }

            groups.Add(changed ? group with { Instances = instances } : group);
        }

        return changed ? config with { Groups = groups } : config;
    }

    /// <summary>
    /// Expands legacy spellings in one selector family into observed modern member types. Legacy
    /// spellings with no observed modern match are preserved.
    /// </summary>
    private static ElementFamilyTypes ExpandFamilyTypeNames(
        ElementGroup group,
        ElementFamilyTypes family,
        IReadOnlyDictionary<(ElementGroup, string Family, string LegacyTypeName), SortedSet<string>> observedByLegacyKey,
        out bool changed)
    {
        changed = false;
        var names = new List<string>(family.ElementFamilyTypeNames.Count);
        foreach (var name in family.ElementFamilyTypeNames)
        {
            // Only a name that parses with no profile part counts as legacy; names that carry a
            // profile are kept as written.
            var isLegacy = FabricationTypeNames.TryParse(name, out var legacyProduct, out var legacyProfile)
                           && legacyProfile is null;
            var lookupName = isLegacy ? legacyProduct! : name;
            // The key uses the group and the family name as written in the selector, compared
            // ordinally. A legacy name whose group and family saw no observed types stays
            // unchanged.
            if (!isLegacy || !observedByLegacyKey.TryGetValue((group, family.ElementFamilyName, lookupName), out var observed))
            {
                names.Add(name);
                continue;
            }

            changed = true;
            foreach (var modern in observed)
            {
                names.Add(modern);
            }
        }

        // Distinct keeps first occurrences. When an expansion repeats a name already listed, or
        // two legacy names expand to the same type, one copy stays at the earliest position.
        return changed
            ? family with { ElementFamilyTypeNames = names.Distinct(StringComparer.Ordinal).ToList() }
            : family;
    }
}
