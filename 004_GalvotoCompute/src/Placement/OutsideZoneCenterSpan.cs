using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Host span used while generating outside zone centers before corridor fan-out.
/// </summary>
internal sealed record OutsideZoneCenterSpan(
    Point2D HostCenter,
    double MinT,
    double MaxT);
