using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
///     A horizontal pipe projected to plan, with its unit plan direction and its slope in mm per metre.
/// </summary>
internal sealed record PreparedPipe(
    PipeGroupingInput Source,
    Point2D PlanStart,
    Point2D PlanEnd,
    Vector2D PlanDirection,
    double SlopeMmPerM)
{
    /// <summary>
    ///     Midpoint of the pipe in plan.
    /// </summary>
    public Point2D PlanMidpoint => new(
        (PlanStart.X + PlanEnd.X) / 2,
        (PlanStart.Y + PlanEnd.Y) / 2);
}
