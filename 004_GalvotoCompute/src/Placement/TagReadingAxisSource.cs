/*
 * Value-equal record grouping one tag's orientation, rotations in radians and readability flags.
 */
namespace Galvoto.Compute.Placement;

internal sealed record TagReadingAxisSource(
    TagOrientation Orientation,
    double RotationRadians,
    double MeasurementRotationCorrectionRadians,
    TagReadableAngleMode ReadableAngleMode,
    bool SkipViewReadabilityFlip);
