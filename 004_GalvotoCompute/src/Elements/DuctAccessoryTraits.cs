namespace Galvoto.Compute.Elements;

/// <summary>
/// Duct accessory instances whose body is the stretch between their two farthest connectors.
/// A flex connector gets its axis from the pair, but its footprint follows its path.
/// </summary>
public static class DuctAccessoryTraits
{
    public static bool UsesConnectorPairBody(string instanceName)
        => instanceName is "Damper" or "Silencer" or "FlexConnector";

    public static bool FootprintIsConnectorPairBody(string instanceName)
        => instanceName is "Damper" or "Silencer";
}
