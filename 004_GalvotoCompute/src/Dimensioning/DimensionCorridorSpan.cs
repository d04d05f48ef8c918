using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// One traversed range of a candidate: station arguments TMin..TMax and the plan points at
/// either end of the range, on the reference side and on the grid side.
/// </summary>
public sealed record DimensionCorridorSpan(
    double TMin,
    double TMax,
    Point2D ReferenceStartMm,
    Point2D ReferenceEndMm,
    Point2D GridStartMm,
    Point2D GridEndMm)
{
}
