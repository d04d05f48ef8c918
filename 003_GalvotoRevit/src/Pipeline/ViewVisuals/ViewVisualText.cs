/*
 * Immutable record of one placed text label, with optional layout and font styling.
 */
namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>
/// Only the first six values are required, and WidthScale defaults to 1.0.
/// </summary>
internal sealed record ViewVisualText(double X, double Y, string Text, double HeightMm,
    double AngleRad, string Color,
    double? UpAngleRad = null, string? HAlign = null, string? VAlign = null,
    double WidthScale = 1.0, double? BoxWidthMm = null, double? BoxHeightMm = null,
    string? Font = null, bool Bold = false, bool Italic = false);
