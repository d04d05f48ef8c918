/*
 * Declares emission input: each item's kind, mounting, centre and two axes, with grids, already
 * dimensioned wall and item id pairs, reach past end and view scale.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public sealed record PenoDimensionItem(
    ElementKey Id,
    PenoKind Kind,
    PenoMounting Mounting,
    Point2D CentreMm,
    PenoAxis Run,
    PenoAxis Across);

public sealed record PenoDimensionEmissionInput(
    IReadOnlyList<PenoDimensionItem> Items,
    IReadOnlyList<DimensionGrid> Grids,
    IReadOnlySet<(long WallId, long PenoId)> DimensionedPairs,
    double ReachPastEndMm,
    double ViewScale);
