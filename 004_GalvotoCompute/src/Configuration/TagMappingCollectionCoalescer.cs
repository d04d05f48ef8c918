/*
 * Rebuilds a tag mapping configuration with null group, instance, selector, family, type-name and
 * physical-binding lists replaced by empty arrays. It walks the tree top-down, with one helper per
 * level. Each level uses a record with-expression, so a new tree is returned and the input records
 * are left unchanged. Lists that are not null are copied into new arrays.
 */
using System.Linq;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Normalizes null collection members to empty arrays so downstream equality and
/// validation always compare or iterate a single empty-collection representation.
/// </summary>
public static class TagMappingCollectionCoalescer
{
    public static TagMappingConfiguration Coalesce(TagMappingConfiguration config)
    {
        Guard.ThrowIfNull(config, nameof(config));
        // A missing groups list becomes an empty Groups array in the result, not null.
        IReadOnlyList<GroupMapping> groups = config.Groups ?? Array.Empty<GroupMapping>();
        return config with { Groups = groups.Select(CoalesceGroup).ToArray() };
    }

    private static GroupMapping CoalesceGroup(GroupMapping group)
    {
        return group with { Instances = (group.Instances ?? Array.Empty<InstanceMapping>()).Select(CoalesceInstance).ToArray() };
    }

    private static InstanceMapping CoalesceInstance(InstanceMapping instance)
    {
        return instance with { ElementFamilySelectors = (instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>()).Select(CoalesceSelector).ToArray() };
    }

    private static ElementFamilySelector CoalesceSelector(ElementFamilySelector selector)
    {
        return selector with
        {
            ElementFamilies = (selector.ElementFamilies ?? Array.Empty<ElementFamilyTypes>()).Select(family => family with
            {
                ElementFamilyTypeNames = family.ElementFamilyTypeNames ?? Array.Empty<string>()
            }).ToArray(),
            PhysicalTagBindings = (selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>()).Select(CoalesceBinding).ToArray()
        };
    }

    private static PhysicalTagBindingJson CoalesceBinding(PhysicalTagBindingJson binding)
    {
        // When CoveredContentTypes is present, the existing list is reused without being copied.
        return binding with { CoveredContentTypes = binding.CoveredContentTypes ?? Array.Empty<string>() };
    }
}
