/*
 * Runs duct topology in three stages. The graph builder turns the input into a continuity graph,
 * the partitioner splits that graph into runs, and the orderer sequences the ducts in each run
 * using the input's view directions. Each stage consumes the previous stage's result, so they must
 * run in this order. The graph, partition and ordered runs are returned together, with their
 * diagnostics merged.
 */
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

/// <summary>
/// Facade that composes the duct topology graph builder, run partitioner, and run orderer.
/// </summary>
public sealed class DuctTopologyEngine : IDuctTopologyEngine
{
    private readonly IDuctTopologyGraphBuilder _graphBuilder;
    private readonly IDuctRunPartitioner _partitioner;
    private readonly IDuctRunOrderer _orderer;

    /// <summary>
    /// Wires in the concrete stage implementations; the other constructor accepts substitutes.
    /// </summary>
    public DuctTopologyEngine()
        : this(new DuctTopologyGraphBuilder(), new DuctRunPartitioner(), new DuctRunOrderer())
    {
    }

    public DuctTopologyEngine(
        IDuctTopologyGraphBuilder graphBuilder,
        IDuctRunPartitioner partitioner,
        IDuctRunOrderer orderer)
    {
        _graphBuilder = graphBuilder;
        _partitioner = partitioner;
        _orderer = orderer;
    }

    /// <summary>
    /// Runs the complete continuity, partition, and run-ordering workflow.
    /// </summary>
    public DuctTopologyResult Build(DuctTopologyInput input)
    {
        Guard.ThrowIfNull(input, nameof(input));

        var graph = _graphBuilder.Build(input);
        var partition = _partitioner.Partition(graph);
        // The view vectors are normalized once here so the orderer does not rebuild them for every
        // candidate; when one is null, the orderer falls back to the raw view context direction.
        var orderedRuns = _orderer.Order(partition, new DuctRunOrderingContext
        {
            ViewContext = input.ViewContext,
            ViewRight = BuildVector(input.ViewContext.RightDirection),
            ViewUp = BuildVector(input.ViewContext.UpDirection),
        });

        return new DuctTopologyResult
        {
            Graph = graph,
            Partition = partition,
            OrderedRuns = orderedRuns,
            Diagnostics = graph.Diagnostics.Concat(partition.Diagnostics).ToArray(),
        };
    }

    private static Vector2D? BuildVector(RawPoint? point) =>
        point is null
            ? null
            : new Vector2D(point.X, point.Y) is var vector && !(vector.Length <= 1e-9)
                ? vector.Normalize()
                : null;
}
