using System;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Computes the maximum radial search distance (R_max) for overflow tag placement.
///
/// <para>The result is the larger of a fixed floor and an effective extent:
/// <code>
/// floor     = 4242.640687119286 + maximumTagSideMm / Sqrt(2) + zoneHostClearance
/// effective = (factor - 1) * diagonal / 2
///             + OutsideHostOffsetMm + FlexDuctAdditionalOutsideHostOffsetMm + maximumInsulationThicknessMm
///             + 1.5 * maximumTagSideMm * Sqrt(2)
///             + 350 + MaximumZoneHostClearanceMm
///             + zoneHostClearance
/// R_max     = max(floor, effective)
/// </code>
/// where <c>zoneHostClearance</c> is the sum of the non-negative collision padding and
/// overflow tag clearance taken from <see cref="GlobalPlacementSettings"/>.</para>
/// </summary>
public static class PlacementSearchEnvelope
{
    /// <summary>
    /// Default outer-footprint side factor used by public callers.
    /// </summary>
    public const double DefaultMaximumOutsideCenterSpanFactor = 1.5;

    /// <summary>
    /// Default worst-case tag side in millimeters. Callers with smaller tag-generation
    /// caps pass the corresponding smaller <c>maximumTagSideMm</c> explicitly.
    /// </summary>
    public const double MaximumTagSideMm = 1000.0;

    /// <summary>
    /// Fixed zone-versus-host clearance added to the effective extent, in millimeters.
    /// </summary>
    private const double MaximumZoneHostClearanceMm = 5.0;

    /// <summary>
    /// Envelope factor applied to the tag side for a 45-degree rotation.
    /// </summary>
    private const double RadialToSidelenEnvelope = 1.4142135623730951; // = 2 / sqrt(2) = sqrt(2)

    /// <summary>
    /// Computes the maximum radial search distance for tag placement.
    /// </summary>
    /// <param name="hostWidthMm">
    /// Host width (X-extent) in millimeters.
    /// Must be finite and non-negative.
    /// </param>
    /// <param name="hostHeightMm">
    /// Host height (Y-extent) in millimeters.
    /// Must be finite and non-negative.
    /// </param>
    /// <param name="settings">
    /// The <see cref="GlobalPlacementSettings"/> in effect for the placement call.
    /// Must not be null.
    /// </param>
    /// <param name="maximumOutsideCenterSpanFactor">
    /// Span factor applied to the host diagonal. Finite and greater than zero.
    /// Default <see cref="DefaultMaximumOutsideCenterSpanFactor"/> = 1.5.
    /// </param>
    /// <param name="maximumTagSideMm">
    /// Worst-case side length for any spiral-placed tag in millimeters.
    /// Must be finite and non-negative. Default <see cref="MaximumTagSideMm"/>.
    /// </param>
    /// <param name="maximumInsulationThicknessMm">
    /// Additional insulation thickness in millimeters. Must be finite and non-negative.
    /// </param>
    /// <returns>R_max as a non-negative finite double, in millimeters.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="settings"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Thrown when any dimensional parameter is negative, NaN, or infinite, or
    /// when <paramref name="maximumOutsideCenterSpanFactor"/> is not finite and positive.
    /// </exception>
    public static double ResolveAxisAlignedPaddingMm(
        double hostWidthMm,
        double hostHeightMm,
        GlobalPlacementSettings settings,
        double maximumOutsideCenterSpanFactor = DefaultMaximumOutsideCenterSpanFactor,
        double maximumTagSideMm = MaximumTagSideMm,
        double maximumInsulationThicknessMm = 0.0)
    {
        // Null settings are reported first, so a call that also has bad dimensions throws
        // ArgumentNullException.
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        // Validation runs before any arithmetic because System.Math.Max passes NaN through, which
        // would otherwise yield a NaN envelope.
        ValidateFiniteNonNegative(hostWidthMm, nameof(hostWidthMm));
        ValidateFiniteNonNegative(hostHeightMm, nameof(hostHeightMm));
        ValidateFinitePositive(maximumOutsideCenterSpanFactor, nameof(maximumOutsideCenterSpanFactor));
        ValidateFiniteNonNegative(maximumTagSideMm, nameof(maximumTagSideMm));
        ValidateFiniteNonNegative(maximumInsulationThicknessMm, nameof(maximumInsulationThicknessMm));

        // Full diagonal of the host box; 3000 x 4000 gives 5000.
        var semiDiag = System.Math.Sqrt(hostWidthMm * hostWidthMm + hostHeightMm * hostHeightMm);
        // Tag side times sqrt(2); a 1000 tag gives about 1414.21.
        var inflatedCornerTag = maximumTagSideMm * RadialToSidelenEnvelope;
        // Half the diagonal of a square tag; a 1000 tag gives about 707.11.
        var scatterRadius = maximumTagSideMm / RadialToSidelenEnvelope;

        // Negative settings are clamped to zero so they never pull the envelope inward.
        var collision = System.Math.Max(0.0, settings.MaximumCollisionPaddingMm);
        var overflowClearance = System.Math.Max(0.0, settings.OverflowTagClearanceMm);
        var zoneHostClearance = collision + overflowClearance;

        // The floor keeps a minimum reach even for a zero-size host; with a 1000 tag and no
        // clearance it is about 4949.75.
        var floor = 4242.640687119286 + scatterRadius + zoneHostClearance;

        // A factor at or below 1 adds nothing rather than a negative span; factor 1.5 on a 5000
        // diagonal gives 1250.
        var halfSemiDiagSpan = System.Math.Max(0.0, maximumOutsideCenterSpanFactor - 1.0) * semiDiag / 2.0;

        var automaticOutside = settings.OutsideHostOffsetMm
                               + settings.FlexDuctAdditionalOutsideHostOffsetMm
                               + maximumInsulationThicknessMm;

        // The tag term always uses the constant 1.5, not the factor argument. For a 3000 x 4000
        // host with the default tag and zero settings this sums to about 3726.32, so the floor
        // wins.
        var effective = halfSemiDiagSpan
                        + automaticOutside
                        + DefaultMaximumOutsideCenterSpanFactor * inflatedCornerTag
                        + 350.0
                        + MaximumZoneHostClearanceMm
                        + zoneHostClearance;

        return System.Math.Max(floor, effective);
    }

    private static void ValidateFiniteNonNegative(double value, string parameterName)
    {
        // NaN fails every comparison, so value < 0.0 alone would let it through.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
            throw new ArgumentOutOfRangeException(parameterName, value,
                "Placement search envelope values must be finite and non-negative.");
    }

    private static void ValidateFinitePositive(double value, string parameterName)
    {
        // Zero is rejected as well as negatives, unlike the dimension check.
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0)
            throw new ArgumentOutOfRangeException(parameterName, value,
                "Placement search envelope factors must be finite and greater than zero.");
    }
}
