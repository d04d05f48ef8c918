namespace Galvoto.Compute.Placement.Zones;

/// <summary>Parameters passed from Conventions to Zones when creating a zone instance.</summary>
public abstract record ZoneParams;
