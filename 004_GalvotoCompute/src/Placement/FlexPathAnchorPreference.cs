/*
 * Flex path anchor choices; None comes first and is the default value.
 */
namespace Galvoto.Compute.Placement;

public enum FlexPathAnchorPreference
{
    None,
    DefaultDensity,
    PathCenter,
    NearAirTerminalEnd,
    NearDuctNetworkEnd,
}
