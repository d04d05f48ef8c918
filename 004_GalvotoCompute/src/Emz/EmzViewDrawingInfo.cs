/*
 * Drawing data for one view: anchor point, segment count and stride, bounds, layers, lists of
 * category, kind and trade names, element rows of longs with their ElementRowWidth, and texts.
 */
namespace Galvoto.Compute.Emz;

public sealed record EmzViewDrawingInfo(
    double AnchorX,
    double AnchorY,
    int SegmentCount,
    int SegmentStride,
    EmzRect Bounds,
    IReadOnlyList<EmzViewLayer> Layers,
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Kinds,
    IReadOnlyList<string> Trades,
    int ElementRowWidth,
    IReadOnlyList<long> ElementRows,
    IReadOnlyList<EmzViewText> Texts);
