/*
 * The abstract base for normalized elements. Key, group and instance name are required, and family
 * and type names default to empty strings. Each subtype supplies its own Geometry.
 */
using Galvoto.Compute.Configuration;

namespace Galvoto.Compute.Elements;

public abstract class NormalizedElement
{
    public required ElementKey ElementId { get; init; }

    public required ElementGroup Group { get; init; }

    public required string InstanceName { get; init; }

    public string FamilyName { get; init; } = string.Empty;

    public string TypeName { get; init; } = string.Empty;

    public string? Mark { get; init; }

    public abstract GeometryFacts Geometry { get; init; }
}
