/*
 * Decides which element groups the tag-mapping editor shows for each preset domain and trims
 * configurations to match. The Piping domain sees only the four pipe groups, and any other domain
 * sees the HVAC list. Project reads use the union of both lists. Normalize coalesces a
 * configuration, then keeps only the groups and ignored entries whose names parse to a group
 * visible in the domain.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Revit.UI.ConfigEditor
{
    internal static class ConfigEditorMappingScope
    {
        /// <summary>
        /// Despite the name, this includes pipe groups and generic models. IsHvacElementGroup
        /// accepts exactly these.
        /// </summary>
        private static readonly ElementGroup[] HvacGroups =
        {
            ElementGroup.Duct,
            ElementGroup.FabricationDuct,
            ElementGroup.FabricationDuctFitting,
            ElementGroup.FabricationDuctAccessory,
            ElementGroup.FlexDuct,
            ElementGroup.DuctFitting,
            ElementGroup.DuctAccessory,
            ElementGroup.AirTerminal,
            ElementGroup.MechanicalEquipment,
            ElementGroup.DuctInsulation,
            ElementGroup.Pipe,
            ElementGroup.PipeFitting,
            ElementGroup.PipeAccessory,
            ElementGroup.PipeInsulation,
            ElementGroup.GenericModel,
        };

        /// <summary>
        /// Every HVAC group is offered for generation.
        /// </summary>
        private static readonly ElementGroup[] HvacGenerateGroups = HvacGroups;

        /// <summary>
        /// Filters the enum with IsPipingElementGroup, which gives the four pipe groups in enum
        /// order. Static fields initialise in textual order, so ProjectReadGroups must stay below
        /// both arrays it reads, or it would see null.
        /// </summary>
        private static readonly ElementGroup[] PipingGroups = EnumHelper.GetValues<ElementGroup>()
            .Where(IsPipingElementGroup)
            .ToArray();

        /// <summary>
        /// Distinct drops the second copy of the pipe groups, which both lists hold.
        /// </summary>
        private static readonly ElementGroup[] ProjectReadGroups = HvacGroups
            .Concat(PipingGroups)
            .Distinct()
            .ToArray();

        public static IReadOnlyList<ElementGroup> GroupsForProjectRead => ProjectReadGroups;

        /// <summary>
        /// Any domain other than Piping, not only HVAC, receives the HVAC list.
        /// </summary>
        public static IReadOnlyList<ElementGroup> GroupsFor(TagMappingPresetDomain domain)
        {
            return domain == TagMappingPresetDomain.Piping ? PipingGroups : HvacGroups;
        }

        /// <summary>
        /// For HVAC this returns the same array instance as GroupsFor.
        /// </summary>
        public static IReadOnlyList<ElementGroup> GenerateGroupsFor(TagMappingPresetDomain domain)
        {
            return domain == TagMappingPresetDomain.Piping ? PipingGroups : HvacGenerateGroups;
        }

        public static bool IsVisibleElementGroup(TagMappingPresetDomain domain, ElementGroup group)
        {
            return domain == TagMappingPresetDomain.Piping
                ? IsPipingElementGroup(group)
                : IsHvacElementGroup(group);
        }

        public static TagMappingConfiguration Normalize(TagMappingConfiguration config, TagMappingPresetDomain domain)
        {
            if (config == null)
                return null;

            var scoped = TagMappingCollectionCoalescer.Coalesce(config);
            // Names that do not parse, or that parse to a group outside the domain, are dropped.
            var groups = scoped.Groups
                .Where(group => IsVisibleElementGroupName(domain, group.ElementGroup))
                .ToArray();
            var ignored = scoped.Ignored?
                .Where(ignored => IsVisibleElementGroupName(domain, ignored.ElementGroup))
                .ToArray();

            // An ignored list that filtering leaves empty is stored as null, so empty and absent
            // read the same. The Piping domain also loses its placement style.
            return scoped with
            {
                Groups = groups,
                Ignored = ignored is { Length: > 0 } ? ignored : null,
                PlacementStyle = domain == TagMappingPresetDomain.Piping ? null : scoped.PlacementStyle,
            };
        }

        private static bool IsHvacElementGroup(ElementGroup group)
        {
            // This is a linear search over the 15 HVAC entries.
            return Array.IndexOf(HvacGroups, group) >= 0;
        }

        private static bool IsPipingElementGroup(ElementGroup group)
        {
            return group is ElementGroup.Pipe
                or ElementGroup.PipeFitting
                or ElementGroup.PipeAccessory
                or ElementGroup.PipeInsulation;
        }

        private static bool IsVisibleElementGroupName(TagMappingPresetDomain domain, string elementGroup)
        {
            // This TryParse overload is case-sensitive. A numeric string also parses, but it
            // passes only if its value is in the domain's set.
            return Enum.TryParse<ElementGroup>(elementGroup, out var group)
                && IsVisibleElementGroup(domain, group);
        }
    }
}
