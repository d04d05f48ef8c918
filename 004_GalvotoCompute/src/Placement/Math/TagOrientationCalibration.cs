namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Raw result of measuring one tag's exact visual footprint.
///
/// <para>This type is intentionally separate from the tag-dimension strategy.
/// It returns geometric measurement and the measured reading axis in view
/// space; it does not encode a particular family convention such as
/// shorter-text-height or tag-kind special cases.</para>
/// </summary>
public readonly record struct TagOrientationCalibration(
    TagSize Size,
    Point2D CenterInView,
    Vector2D ReadingAxisInView,
    double RotationCorrectionRadians);
