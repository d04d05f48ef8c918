/*
 * Holds one element's view-space body outlines and its interior lines, which default to an empty
 * list.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement;

public sealed record ElementViewGeometry(
    ElementKey ElementId,
    IReadOnlyList<IReadOnlyList<ViewPointMm>> BodyRegions)
{
    public IReadOnlyList<PlanLine2D> InteriorLines { get; init; } = Array.Empty<PlanLine2D>();
}
