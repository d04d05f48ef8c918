namespace Galvoto.Compute.Placement.Zones;

public enum FlexDuctZoneAnchorKind
{
    Middle,
    StartEndpoint,
    EndEndpoint,
}
