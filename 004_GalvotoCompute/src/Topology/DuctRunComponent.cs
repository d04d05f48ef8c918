using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Компонента графа непрерывности: магистральные воздуховоды, встроенные перемычки и граничные элементы.
/// </summary>
public sealed record DuctRunComponent
{
    public required string Id { get; init; }

    /// <summary>
    /// Record equality compares these lists by reference, not by their elements, so components with
    /// equal IDs held in separate lists are not equal.
    /// </summary>
    public required IReadOnlyList<ElementKey> RunDuctElementIds { get; init; }

    public required IReadOnlyList<ElementKey> InlineBridgeElementIds { get; init; }

    public required IReadOnlyList<ElementKey> BoundaryElementIds { get; init; }
}
