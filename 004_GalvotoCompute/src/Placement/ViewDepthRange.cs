using System;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Represents an inclusive signed depth range in millimeters for a view.
/// </summary>
public sealed record ViewDepthRange
{
    /// <summary>
    /// Initializes a depth range from inclusive minimum and maximum values.
    /// </summary>
    public ViewDepthRange(double minimumDepthMm, double maximumDepthMm)
    {
        // NaN must be rejected here because a min > max comparison involving NaN is false and
        // would let it through.
        if (!IsFinite(minimumDepthMm))
        {
            throw new ArgumentOutOfRangeException(
                nameof(minimumDepthMm),
                "Depth must be finite.");
        }

        if (!IsFinite(maximumDepthMm))
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumDepthMm),
                "Depth must be finite.");
        }

        // Equal minimum and maximum are allowed, which gives a zero-thickness range.
        if (minimumDepthMm > maximumDepthMm)
        {
            throw new ArgumentException(
                "Minimum depth must be less than or equal to maximum depth.",
                nameof(minimumDepthMm));
        }

        MinimumDepthMm = minimumDepthMm;
        MaximumDepthMm = maximumDepthMm;
    }

    /// <summary>Minimum inclusive signed depth in millimeters.</summary>
    public double MinimumDepthMm { get; }
    /// <summary>Maximum inclusive signed depth in millimeters.</summary>
    public double MaximumDepthMm { get; }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
