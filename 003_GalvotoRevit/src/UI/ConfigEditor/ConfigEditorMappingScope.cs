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
        /// Despite the name, this includes pipe groups and Other. It must list the same groups that
        /// IsHvacElementGroup accepts.
        /// </summary>
        private static readonly ElementGroup[] HvacGroups =
        {
            ElementGroup.Other,
            ElementGroup.VerticalPipe,
            ElementGroup.GenericPipe,
            ElementGroup.SanitaryPipe,
            ElementGroup.FireProtectionPipe,
            ElementGroup.PlumbingPipe,
            ElementGroup.SupplyDuct,
            ElementGroup.ReturnDuct,
            ElementGroup.ExhaustDuct,
            ElementGroup.SmokeDuct,
        };

        /// <summary>
        /// SmokeDuct can be shown and read but is never offered for generation.
        /// </summary>
        private static readonly ElementGroup[] HvacGenerateGroups = HvacGroups
            .Where(group => group != ElementGroup.SmokeDuct)
            .ToArray();

        private static readonly ElementGroup[] PipingGroups = EnumHelper.GetValues<ElementGroup>()
            .Where(IsPipingElementGroup)
            .ToArray();

        /// <summary>
        /// Stormwater and gas pipe groups are added to the HVAC list. Distinct drops the second
        /// copy of the fire-protection and plumbing groups, which both lists hold.
        /// </summary>
        private static readonly ElementGroup[] ProjectReadGroups = HvacGroups
            .Concat(PipingGroups)
            .Distinct()
            .ToArray();

        public static IReadOnlyList<ElementGroup> GroupsForProjectRead => ProjectReadGroups;

        /// <summary>
        /// Every domain other than Piping gets the HVAC groups.
        /// </summary>
        public static IReadOnlyList<ElementGroup> GroupsFor(TagMappingPresetDomain domain)
        {
            return domain == TagMappingPresetDomain.Piping ? PipingGroups : HvacGroups;
        }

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

        /// <summary>
        /// Coalesces first, then drops group and ignored entries whose element group is unparseable
        /// or outside the domain. Groups may end up empty, but an empty ignored list becomes null.
        /// Piping never keeps a placement style.
        /// </summary>
        public static TagMappingConfiguration Normalize(TagMappingConfiguration config, TagMappingPresetDomain domain)
        {
            if (config == null)
                return null;

            var scoped = TagMappingCollectionCoalescer.Coalesce(config);
            var groups = scoped.Groups
                .Where(group => IsVisibleElementGroupName(domain, group.ElementGroup))
                .ToArray();
            var ignored = scoped.Ignored?
                .Where(ignored => IsVisibleElementGroupName(domain, ignored.ElementGroup))
                .ToArray();

            return scoped with
            {
                Groups = groups,
                Ignored = ignored is { Length: > 0 } ? ignored : null,
                PlacementStyle = domain == TagMappingPresetDomain.Piping ? null : scoped.PlacementStyle,
            };
        }

        /// <summary>
        /// Keep in step with HvacGroups.
        /// </summary>
        private static bool IsHvacElementGroup(ElementGroup group)
        {
            return group is ElementGroup.Other
                or ElementGroup.VerticalPipe
                or ElementGroup.GenericPipe
                or ElementGroup.SanitaryPipe
                or ElementGroup.FireProtectionPipe
                or ElementGroup.PlumbingPipe
                or ElementGroup.SupplyDuct
                or ElementGroup.ReturnDuct
                or ElementGroup.ExhaustDuct
                or ElementGroup.SmokeDuct;
        }

        private static bool IsPipingElementGroup(ElementGroup group)
        {
            return group is ElementGroup.FireProtectionPipe
                or ElementGroup.StormPipe
                or ElementGroup.GasPipe
                or ElementGroup.PlumbingPipe;
        }

        /// <summary>
        /// A name that fails Enum.TryParse counts as not visible.
        /// </summary>
        private static bool IsVisibleElementGroupName(TagMappingPresetDomain domain, string elementGroup)
        {
            return Enum.TryParse<ElementGroup>(elementGroup, out var group)
                && IsVisibleElementGroup(domain, group);
        }
    }
}
