using Galvoto.Compute.Placement;

namespace Galvoto.Compute.Dimensioning;

/// <summary>A grid in the view: its element id, name and frame.</summary>
public sealed record DimensionGrid(long ElementId, string Name, DimensionGridFrame Frame);
