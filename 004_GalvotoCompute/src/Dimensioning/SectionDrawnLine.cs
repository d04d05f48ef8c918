namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// One plan-drawn segment of an element, already projected into the cut plane.
/// </summary>
public readonly record struct SectionDrawnLine(
    Galvoto.Compute.Placement.Math.Point2D Start,
    Galvoto.Compute.Placement.Math.Point2D End);
