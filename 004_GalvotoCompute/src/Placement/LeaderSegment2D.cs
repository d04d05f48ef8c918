using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// A 2D symbol leader segment expressed in mm.
/// </summary>
public readonly record struct LeaderSegment2D(Point2D Start, Point2D End)
{
    /// <summary>
    /// Returns all leader segments that are not exactly overlapped by a hidden leader segment.
    /// </summary>
    /// <remarks>
    /// This is a provisional hidden-leader filter. It removes visible leader segments whose start/end
    /// matches a hidden-leader segment, but does not cut partially overlapping segments.
    /// Segments of (near) zero length are dropped as well.
    ///
    /// Limitations for v1:
    /// - Only exact same direction or exact opposite direction is treated as hidden.
    /// - Length tolerance is ~0.01mm.
    /// </remarks>
    public static IReadOnlyList<LeaderSegment2D> RemovedByHiding(
        IReadOnlyList<LeaderSegment2D> visible,
        IReadOnlyList<LeaderSegment2D> hidden)
    {
        // Each endpoint is compared on its own within 0.01 mm, in both pairings, so a hidden
        // segment drawn reversed still hides. A visible segment from (0,0) to (100,0) survives a
        // hidden one from (0,0) to (50,0). Input order is kept.
        return Array.AsReadOnly(visible
            .Where(segment => (segment.End - segment.Start).Length > 0.01d &&
                              !hidden.Any(other =>
                                  ((segment.Start - other.Start).Length <= 0.01d &&
                                   (segment.End - other.End).Length <= 0.01d) ||
                                  ((segment.Start - other.End).Length <= 0.01d &&
                                   (segment.End - other.Start).Length <= 0.01d)))
            .ToArray());
    }
}
