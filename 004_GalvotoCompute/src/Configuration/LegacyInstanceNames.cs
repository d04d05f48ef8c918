namespace Galvoto.Compute.Configuration;

/// <summary>
/// Instance names that no selector evaluation consumes any more, and the migration that
/// follows.
///
/// Extraction narrows by ElementGroup only, so a name is inert unless something maps it to a
/// behaviour. The retired names below are folded into their current counterpart.
/// </summary>
public static class LegacyInstanceNames
{
    /// <summary>
    /// Both duct-accessory groups share the same consolidations.
    /// </summary>
    private static readonly ElementGroup[] DuctAccessoryGroups = [ElementGroup.DuctAccessory, ElementGroup.FabricationDuctAccessory];

    /// <summary>
    /// A name counts as retired only for the groups listed with it, so "Fan" under any group other
    /// than MechanicalEquipment is left as it is.
    /// </summary>
    private static readonly Consolidation[] Consolidations =
    [
        new(DuctAccessoryGroups, "Damper", ["VolumeDamper", "FireDamper", "SmokeDamper", "ControlDamper"]),
        new(DuctAccessoryGroups, "FlexConnector", ["RectangularFlexConnector"]),
        new([ElementGroup.MechanicalEquipment], "General", [
            "AHU", "FCU", "Fan", "VAV", "RTU", "Pump", "UnitHeater", "Chiller", "Boiler", "CoolingTower", "HeatExchanger",
            "ERV", "Humidifier", "VRFIndoorUnit", "VRFOutdoorUnit", "Coil", "Switchboard", "RoofCowl", "Tank",
            "ChilledBeam", "CassetteUnit", "DripTray", "HeatingCoil"]),
    ];

    /// <summary>
    /// The current-truth counterpart of a retired name. A selector that declares a retired name
    /// predates the current spelling and is treated as if it declared that, which is what keeps
    /// a configuration that was never rewritten working.
    /// </summary>
    public static string Canonicalize(ElementGroup group, string instanceName)
    {
        // The first matching consolidation wins. A name that matches nothing is returned exactly
        // as given, untrimmed.
        foreach (var consolidation in Consolidations)
        {
            if (consolidation.AppliesTo(group) && consolidation.IsRetired(instanceName))
            {
                return consolidation.Current;
            }
        }

        return instanceName;
    }

    /// <summary>
    /// Rewrites every instance that declares a retired name.
    /// </summary>
    /// <returns>The migrated configuration and whether any group changed.</returns>
    public static TagMappingConfiguration Migrate(TagMappingConfiguration config, out bool changed)
    {
        Guard.ThrowIfNull(config);

        var anyChanged = false;
        // A new list is always built, but changed reflects only groups that came back as different
        // instances.
        var groups = new List<GroupMapping>(config.Groups.Count);
        foreach (var group in config.Groups)
        {
            var migrated = MigrateGroup(group);
            anyChanged |= !ReferenceEquals(migrated, group);
            groups.Add(migrated);
        }

        changed = anyChanged;
        return anyChanged ? config with { Groups = groups } : config;
    }

    private static GroupMapping MigrateGroup(GroupMapping group)
    {
        // A group whose ElementGroup text does not parse is left unmigrated.
        if (!Enum.TryParse<ElementGroup>(group.ElementGroup, ignoreCase: true, out var elementGroup))
        {
            return group;
        }

        var instances = group.Instances;
        // Consolidations are applied in sequence, and each one sees the output of the previous
        // one.
        foreach (var consolidation in Consolidations.Where(c => c.AppliesTo(elementGroup)))
        {
            instances = Consolidate(instances, consolidation);
        }

        return ReferenceEquals(instances, group.Instances) ? group : group with { Instances = instances };
    }

    private static IReadOnlyList<InstanceMapping> Consolidate(IReadOnlyList<InstanceMapping> instances, Consolidation consolidation)
    {
        if (!instances.Any(instance => consolidation.IsRetired(instance.InstanceName)))
        {
            return instances;
        }

        // Declarations that already use the current name are gathered too, so an existing "Damper"
        // instance merges with a "FireDamper" one instead of competing with it.
        var declarations = instances.Where(instance => consolidation.IsRetired(instance.InstanceName) || consolidation.IsCurrent(instance.InstanceName)).ToList();
        // A single declaration is renamed in place and keeps its own conventions and other fields.
        // Several declarations are merged into a new instance with no instance-level conventions;
        // their selectors carry the inherited ones instead. For example, VolumeDamper(s1) and
        // FireDamper(s2) become Damper(s1, s2).
        var consolidated = declarations.Count == 1
            ? declarations[0] with { InstanceName = consolidation.Current }
            : new InstanceMapping(consolidation.Current, declarations.SelectMany(SelectorsWithOwnConventions).ToList(), null);

        // The consolidated instance takes the place of the first declaration: element order
        // decides which instance claims a selector pair two of them declare, and the new
        // member must not get a say that the old ones never had.
        var replacements = new List<InstanceMapping>(instances.Count);
        var placed = false;
        foreach (var instance in instances)
        {
            if (!consolidation.IsRetired(instance.InstanceName) && !consolidation.IsCurrent(instance.InstanceName))
            {
                replacements.Add(instance);
                continue;
            }

            // Later declarations are dropped because their selectors already live in the merged
            // instance. [FireDamper, Grille, Damper] becomes [Damper, Grille].
            if (!placed)
            {
                replacements.Add(consolidated);
                placed = true;
            }
        }

        return replacements;
    }

    /// <summary>
    /// Moving a selector under another instance would otherwise lose the placement conventions
    /// it inherited from its old instance, so they are folded into the selector itself. A
    /// selector that declares its own convention keeps it.
    /// </summary>
    private static IReadOnlyList<ElementFamilySelector> SelectorsWithOwnConventions(InstanceMapping source)
    {
        var inherited = source.PlacementConventions;
        if (inherited is null || inherited.Count == 0)
        {
            return source.ElementFamilySelectors;
        }

        return source.ElementFamilySelectors.Select(selector => selector with { PlacementConventions = InheritConventions(selector.PlacementConventions, inherited) }).ToList();
    }

    /// <summary>
    /// The selector's own conventions are kept; inherited ones are added for content types it
    /// does not declare, unless it has none (all are inherited) or declares the `*` fallback
    /// (none are).
    /// </summary>
    private static IReadOnlyList<PlacementConventionJson> InheritConventions(IReadOnlyList<PlacementConventionJson>? own, IReadOnlyList<PlacementConventionJson> inherited)
    {
        if (own is null || own.Count == 0)
        {
            // A copy is returned, so the selector does not share the instance's list.
            return [.. inherited];
        }

        // Content types are compared ordinally here, with case mattering, unlike the retired-name
        // checks. With own [Tag] and inherited [Tag, Identifier], the result is [own Tag,
        // inherited Identifier].
        return own.Any(convention => convention.ContentType == "*")
            ? own
            : [.. own, .. inherited.Where(convention => !own.Any(existing => string.Equals(existing.ContentType, convention.ContentType, StringComparison.Ordinal)))];
    }

    /// <param name="Groups">The element groups the consolidation applies to.</param>
    /// <param name="Current">The name an element tag parameter is formatted for.</param>
    /// <param name="Retired">Names that contribute no trigger and have no formatting case.</param>
    private sealed record Consolidation(IReadOnlyList<ElementGroup> Groups, string Current, IReadOnlyList<string> Retired)
    {
        public bool AppliesTo(ElementGroup group) => Groups.Contains(group);

        public bool IsRetired(string? name) => Retired.Any(retired => Same(name, retired));

        public bool IsCurrent(string? name) => Same(name, Current);

        /// <summary>
        /// Names are trimmed and compared without regard to case.
        /// </summary>
        private static bool Same(string? name, string expected) => string.Equals(name?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
