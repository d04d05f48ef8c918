namespace Galvoto.Compute.Topology;

public enum DuctTopologyClassificationBasis
{
    Unknown,
    RevitPartType,
    FabricationFlag,
    ConnectorTopology,
    AccessoryConnectorCount,
    Fallback,
}
