using System.Collections.Generic;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>Pipe bundles, obstacles, already-occupied footprints, the optional crop area and layout settings.</summary>
public sealed record PipeDimensionLayoutInput(
    IReadOnlyList<PipeDimensionBundle> Bundles,
    IReadOnlyList<DimensionAvoidanceObstacle> Obstacles,
    IReadOnlyList<DimensionFootprint> Occupied,
    Rect2D? CropMm,
    DimensionLayoutSettings Settings);
