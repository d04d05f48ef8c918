using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// One of a penetration's two crossing axes: the direction along it it extends, the horizontal size at
/// which its line meets the plan, and whether it bounds the penetration's faces.
/// </summary>
public readonly record struct PenoAxis(Vector2D Direction, double SizeMm, bool HasFaces);
