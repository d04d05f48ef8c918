/*
 * Looks up per-instance placement flags for an element. A blank instance name, or an instance with
 * no registry definition, yields a value with every flag false. Otherwise the registry
 * definition's PlacementSemantics is returned unchanged.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Elements;

public readonly record struct ElementPlacementSemantics(
    bool AllowsOwnInteriorPlacement,
    bool HasInteriorCollisionFeatures)
{
    public bool HasSectionInteriorLines { get; init; }

    public bool IsExemptFromTagOwnership { get; init; }
}

public static class ElementPlacementSemanticsResolver
{
    /// <summary>
    /// The two init-only properties are left unset, so all four flags here are false.
    /// </summary>
    private static readonly ElementPlacementSemantics NoInterior = new(
        AllowsOwnInteriorPlacement: false,
        HasInteriorCollisionFeatures: false);

    public static ElementPlacementSemantics Resolve(ElementGroup group, string? instanceName = null)
    {
        if (string.IsNullOrWhiteSpace(instanceName))
            return NoInterior;

        return InstanceBehaviorRegistry.GetDefinition(group, instanceName)?.PlacementSemantics ?? NoInterior;
    }
}
