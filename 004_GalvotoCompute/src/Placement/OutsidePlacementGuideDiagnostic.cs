/*
 * Holds a host center, T bounds, tag extents in T and D, a query rectangle and band guides.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public sealed record OutsidePlacementGuideDiagnostic(
    Point2D HostCenter,
    double CenterTMin,
    double CenterTMax,
    double TagExtentInT,
    double TagExtentInD,
    Rect2D QueryRegion,
    IReadOnlyList<OutsidePlacementBandGuide> Bands);
