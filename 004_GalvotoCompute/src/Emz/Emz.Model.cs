
/*
 * Immutable positional records describing view layers and their text items.
 */
namespace Galvoto.Compute.Emz;

public sealed record EmzViewLayer(
    string Id,
    string Name,
    bool IsLink,
    bool IsHalftone);

/// <summary>
/// Nullable members such as the alignments, box sizes and font may be left absent.
/// </summary>
public sealed record EmzViewText(
    double X,
    double Y,
    string Text,
    double HeightMm,
    double AngleRad,
    string Color,
    double? UpAngleRad,
    string? HAlign,
    string? VAlign,
    double WidthScale,
    double? BoxWidthMm,
    double? BoxHeightMm,
    string? Font,
    bool Bold,
    bool Italic);
