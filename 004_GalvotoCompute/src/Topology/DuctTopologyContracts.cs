using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology;

public interface IDuctTopologyEngine
{
    DuctTopologyResult Build(DuctTopologyInput input);
}

public interface IDuctTopologyInputBuilder
{
    DuctTopologyInput Build(PipelineModel model);
}

public interface IDuctTopologyGraphBuilder
{
    DuctContinuityGraph Build(DuctTopologyInput input);
}

public interface IDuctTopologyClassifier
{
    DuctTopologyClassification Classify(DuctTopologyInputNode node);
}

public interface IDuctPrimaryConnectorResolver
{
    DuctPrimaryConnectorSet Resolve(DuctTopologyNode node);
}

public interface IDuctRunPartitioner
{
    DuctRunPartitionResult Partition(DuctContinuityGraph graph);
}

public interface IDuctRunOrderer
{
    IReadOnlyList<OrderedDuctRun> Order(DuctRunPartitionResult partition, DuctRunOrderingContext context);
}
