using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>A plan-space model occurrence that a displaced dimension line or its text must not cross.</summary>
public readonly record struct DimensionAvoidanceObstacle(
    string Id,
    DimensionObstacleKind Kind,
    Rect2D Bounds);
