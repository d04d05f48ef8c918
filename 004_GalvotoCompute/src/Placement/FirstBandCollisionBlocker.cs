/*
 * Immutable record holding an element key, entry kind, two point lists and a padding value.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public sealed record FirstBandCollisionBlocker(
    ElementKey ElementId,
    SpatialEntryKind Kind,
    IReadOnlyList<Point2D> Shape,
    IReadOnlyList<Point2D> PaddedShape,
    double PaddingMm);
