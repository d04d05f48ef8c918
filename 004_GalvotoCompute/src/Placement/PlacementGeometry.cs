using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Immutable view-space placement domain for one source element.
/// </summary>
public sealed record PlacementGeometry
{
    /// <summary>
    /// Internal, so instances can only be created inside this assembly.
    /// </summary>
    internal PlacementGeometry(
        ElementKey elementId,
        IReadOnlyList<IReadOnlyList<Point2D>> occupiedRegions,
        Rect2D searchBounds,
        Point2D viewAnchorPointMm)
    {
        ElementId = elementId;
        // Both the ring list and each ring are copied into new arrays, so later changes to the
        // caller's lists do not reach this record.
        OccupiedRegions = occupiedRegions.Select(
            static ring => ring.ToArray()).ToArray();
        SearchBounds = searchBounds;
        ViewAnchorPointMm = viewAnchorPointMm;
    }

    /// <summary>
    /// Source element identifier.
    /// </summary>
    public ElementKey ElementId { get; }

    /// <summary>
    /// Projected body footprint.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Point2D>> OccupiedRegions { get; }

    /// <summary>
    /// AABB of the occupied regions.
    /// </summary>
    public Rect2D SearchBounds { get; }

    /// <summary>
    /// Deterministic geometric point inside the occupied region.
    /// </summary>
    public Point2D ViewAnchorPointMm { get; }
}
