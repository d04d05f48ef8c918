/*
 * Builds a static catalog of element groups and their instances from
 * InstanceBehaviorRegistry.Definitions, then answers lookups by group, by group plus instance
 * name, and by content type. Two dictionaries are derived from the built list so that lookups do
 * not scan it. Flow-specific content checks go straight to the registry instead of through the
 * catalog.
 */
using System.Linq;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Single source of truth for supported groups and instances.
/// </summary>
public static class SoftwareCatalog
{
    // Derived directly from InstanceBehaviorRegistry so the instance-to-content
    // relationship lives in exactly one place.
    public static IReadOnlyList<GroupDescriptor> Groups { get; } = BuildCatalog();

    /// <summary>
    /// Static initializers run in textual order, so Groups must stay declared above both indexes,
    /// or they would read it as null. GroupBy makes each group key unique here.
    /// </summary>
    private static readonly IReadOnlyDictionary<ElementGroup, GroupDescriptor> _groupIndex =
        Groups.ToDictionary(group => group.Group);

    /// <summary>
    /// Instance names are compared with the default case-sensitive ordinal string equality. A name
    /// repeated within one group makes ToDictionary throw while the type initializes.
    /// </summary>
    private static readonly IReadOnlyDictionary<(ElementGroup Group, string InstanceName), InstanceDescriptor> _instanceIndex =
        Groups
            .SelectMany(group => group.Instances.Select(instance => (group.Group, instance)))
            .ToDictionary(item => (item.Group, item.instance.InstanceName), item => item.instance);

    private static IReadOnlyList<GroupDescriptor> BuildCatalog()
    {
        // Groups keep the order in which each first appears in the registry, and instances keep
        // registry order within their group.
        return InstanceBehaviorRegistry.Definitions
            .GroupBy(definition => definition.Group)
            .Select(group => new GroupDescriptor(
                group.Key,
                group
                    .Select(definition => new InstanceDescriptor(definition.InstanceName, definition.SupportedContentTypes))
                    .ToList()))
            .ToList();
    }

    public static IReadOnlyList<InstanceDescriptor> GetInstances(ElementGroup group)
    {
        if (!_groupIndex.TryGetValue(group, out GroupDescriptor? descriptor))
        {
            return Array.Empty<InstanceDescriptor>();
        }

        return descriptor.Instances;
    }

    public static InstanceDescriptor? GetInstance(ElementGroup group, string instanceName)
    {
        if (!_instanceIndex.TryGetValue((group, instanceName), out InstanceDescriptor? descriptor))
        {
            return null;
        }

        return descriptor;
    }

    /// <summary>
    /// Example: if a group has instances A, B and C, and only A and C accept the type, the result
    /// is {A, C}. If none accept it, the result is an empty set. If all three accept it, the result
    /// is null, the same as for an unknown group.
    /// </summary>
    public static IReadOnlySet<string>? GetInstancesSupportingContent(ElementGroup group, ContentType contentType)
    {
        if (!_groupIndex.TryGetValue(group, out GroupDescriptor? descriptor))
        {
            return null;
        }

        var supportedInstances = new HashSet<string>();
        var allInstances = new HashSet<string>();

        foreach (var instance in descriptor.Instances)
        {
            allInstances.Add(instance.InstanceName);

            if (instance.SupportedContentTypes.Contains(contentType))
            {
                supportedInstances.Add(instance.InstanceName);
            }
        }

        // A strict subset is returned as a set; null signals full support
        // (all instances allowed).
        return supportedInstances.Count != allInstances.Count
            ? ReadOnlySetHelper.Create(supportedInstances)
            : null;
    }

    public static bool IsSupportedContent(ElementGroup group, string instanceName, PipeFlow flow, ContentType contentType)
    {
        var supported = GetSupportedContentTypes(group, instanceName, flow);
        return supported.Contains(contentType);
    }

    /// <summary>
    /// Queries the registry with the flow, rather than using the catalog's flow-independent
    /// SupportedContentTypes.
    /// </summary>
    public static IReadOnlySet<ContentType> GetSupportedContentTypes(ElementGroup group, string instanceName, PipeFlow flow)
    {
        return InstanceBehaviorRegistry.GetSupportedContentTypes(group, instanceName, flow);
    }

    public static bool IsValidInstance(ElementGroup group, string instanceName)
    {
        return _instanceIndex.ContainsKey((group, instanceName));
    }
}
