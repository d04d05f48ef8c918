/*
 * Four sources a placement axis can come from, with the fallback first.
 */
namespace Galvoto.Compute.Placement;

public enum PlacementAxisSource
{
    BoundingBoxFallback,
    DerivedFromOBB,
    DisplayedBody,
    ExplicitAxis,
}
