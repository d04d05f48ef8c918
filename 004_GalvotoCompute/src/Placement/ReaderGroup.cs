/*
 * Reader groups: None comes first as the default, followed by seven element groups.
 */
namespace Galvoto.Compute.Placement;

public enum ReaderGroup
{
    None,
    Duct,
    DuctFitting,
    DuctAccessory,
    DuctInsulation,
    FlexDuct,
    AirTerminal,
    Equipment,
}
