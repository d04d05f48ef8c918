namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Computes a placed tag's own orientation calibration from exact visual
/// point measurements.
///
/// <para>The resolver accepts the full visual footprint of one family-driven
/// placed body. Callers remain responsible for taking those points from the
/// host's exact measurement APIs.</para>
///
/// <para>The returned angle is intentionally a view-space text-angle correction:
/// if the tag instance is rotated by this amount in the same view, its exact
/// measured bounds derive the corrected width/height and center.</para>
/// </summary>
public static partial class TagOrientationCalibrationResolver
{
    /// <summary>
    /// Length tolerance in view units: hull points closer than this merge, and shorter reading
    /// directions count as absent.
    /// </summary>
    private const double PointTolerance = 1e-9;
    /// <summary>
    /// Relative: sides within 0.1% of the longer side count as square.
    /// </summary>
    private const double SquareToleranceRatio = 1e-3;
}
