namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Events at one outward coordinate sort in this order, so a source's start comes before its end.
/// </summary>
public enum SecondarySweepEventKind
{
    RegionInner,
    PolygonStart,
    BoundaryVertex,
    BoundaryCrossing,
    PolygonEnd,
    RegionOuter,
}
