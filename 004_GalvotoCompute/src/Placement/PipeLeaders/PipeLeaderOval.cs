using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// A small closed elliptical ring, in drawing millimetres, marking the point where a pipe
/// leader meets its pipe.
/// </summary>
/// <param name="CentreMm">The marked point: the pipe leader's attach point.</param>
/// <param name="AcrossDirection">
/// Unit direction across the leader's stroke at the attach end.
/// </param>
/// <param name="AcrossRadiusMm">
/// The ring's radius across the stroke.
/// </param>
/// <param name="AlongRadiusMm">
/// The ring's radius along the stroke.
/// </param>
public sealed record PipeLeaderOval(
    Point2D CentreMm,
    Vector2D AcrossDirection,
    double AcrossRadiusMm,
    double AlongRadiusMm);
