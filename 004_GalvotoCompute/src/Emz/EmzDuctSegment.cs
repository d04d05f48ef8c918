using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Emz;

/// <summary>A finite host-duct segment supplied for direction estimation.</summary>
public readonly record struct EmzDuctSegment(Point2D Start, Point2D End) {
  /// <summary>
  /// Euclidean length, which the detector uses both to weight the angle and to skip degenerate
  /// segments.
  /// </summary>
  public double Length=>(End-Start).Length;
}
