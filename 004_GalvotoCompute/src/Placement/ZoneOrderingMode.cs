namespace Galvoto.Compute.Placement;

public enum ZoneOrderingMode
{
    DefaultDensity,
    ConventionOrder,
    InsideFirstThenDensity,
    FlexPath,
    PenetrationRunAxis,
}
