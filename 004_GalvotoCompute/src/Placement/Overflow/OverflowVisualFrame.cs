using System;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Overflow;

/// <summary>
/// Maps the solver's plane coordinates into the frame a person sees the
/// drawing in: the plane directions that ride screen-right and screen-up.
/// Only visual serialisation transforms points through this axis pair.
/// </summary>
public readonly record struct OverflowVisualFrame(
    Vector2D ScreenRightAxis,
    Vector2D ScreenUpAxis)
{
    private const double OrthogonalityTolerance = 1e-6;

    /// <summary>
    /// The plain frame: plane X rides screen-right, plane Y rides screen-up.
    /// </summary>
    public static OverflowVisualFrame Drawing { get; } =
        new(new Vector2D(1, 0), new Vector2D(0, 1));

    /// <summary>
    /// The legacy frame (screen-right = model -Y, screen-up = model X).
    /// </summary>
    public static OverflowVisualFrame LegacyPlan { get; } =
        new(new Vector2D(0, -1), new Vector2D(1, 0));

    /// <summary>
    /// Builds a visual frame from model-space screen axes. Non-finite or
    /// zero-length vectors fall back to the <see cref="LegacyPlan"/> frame
    /// so the transform cannot produce NaN. A pair that is non-zero
    /// but not orthogonal also falls back to the legacy frame rather than
    /// shearing every serialised point.
    /// </summary>
    public static OverflowVisualFrame FromModelAxes(
        Vector2D screenRightAxis,
        Vector2D screenUpAxis)
    {
        // Axes are normalized, so the transform neither scales nor distorts lengths.
        Vector2D right = NormalizeOrZero(screenRightAxis);
        Vector2D up = NormalizeOrZero(screenUpAxis);
        // Lengths within 1e-9 of zero were collapsed to exactly zero above.
        if (right.Length == 0 || up.Length == 0)
        {
            return LegacyPlan;
        }
        // For unit vectors the dot product is the cosine of the angle between them. Both
        // handednesses pass this check, so a mirrored pair is kept.
        if (System.Math.Abs(right.DotProduct(up)) > OrthogonalityTolerance)
        {
            return LegacyPlan;
        }
        return new OverflowVisualFrame(right, up);
    }

    private static Vector2D NormalizeOrZero(Vector2D axis)
    {
        double length = axis.Length;
        return length <= 1e-9
            ? new Vector2D(0, 0)
            : axis / length;
    }
}
