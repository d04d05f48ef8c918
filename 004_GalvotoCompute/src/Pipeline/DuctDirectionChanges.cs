using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>Duct elements with a direction-change candidate under the tested emission policy.</summary>
public sealed record DuctDirectionChanges(
    IReadOnlySet<ElementKey> After,
    IReadOnlySet<ElementKey> Before);
