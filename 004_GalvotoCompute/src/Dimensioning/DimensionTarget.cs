using Galvoto.Compute.Placement;

namespace Galvoto.Compute.Dimensioning;

/// <summary>Identifies a model part independently of the file path it was read from.</summary>
/// <param name="Key">Stable identity recorded on the part.</param>
/// <param name="Kind">Target family.</param>
/// <param name="Name">Display value.</param>
/// <param name="Frame">Grid coordinates in the model frame.</param>
/// <param name="Stations">Preferred station interval recorded on a flexible duct.</param>
public sealed record DimensionTarget(
    DimensionTargetKey Key,
    DimensionTargetKind Kind,
    string Name,
    DimensionGridFrame Frame,
    DimensionStationRange? Stations = null);
