using System.Collections.Immutable;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Declarative Galvoto-owned behavior metadata for one supported mapped instance.
/// </summary>
public sealed record InstanceBehaviorDefinition(
    ElementGroup Group,
    string InstanceName,
    IReadOnlySet<ContentType> SupportedContentTypes,
    InstanceGeometryBehavior GeometryBehavior,
    InstanceConventionBehavior ConventionBehavior,
    ElementPlacementSemantics PlacementSemantics);
