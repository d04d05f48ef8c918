using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// A connector of a part: its position and direction.
/// </summary>
public sealed record ConnectorInfo(Point2D Position, Vector2D Direction);

/// <summary>
/// Geometric info of a bend: arc center, radius, start angle, signed sweep
/// angle, and the straight segment lengths at the start and end.
/// </summary>
public sealed record BendGeometry(
    Point2D Center,
    double Radius,
    double StartAngle,
    double SweepAngle,
    double StartStraightLength = 0.0,
    double EndStraightLength = 0.0);
