namespace Galvoto.Compute.Topology;

/// <summary>
/// Топологический узел воздуховода, обогащённый классификацией.
/// </summary>
public sealed record DuctTopologyNode
{
    /// <summary>
    /// Both parts are required, so a node always carries its classification.
    /// </summary>
    public required DuctTopologyInputNode Input { get; init; }

    public required DuctTopologyClassification Classification { get; init; }
}
