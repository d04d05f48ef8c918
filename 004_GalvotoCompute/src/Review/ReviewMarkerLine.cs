using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Review;

/// <summary>
/// One planned review marker line with the review entries and host elements it stands for.
/// </summary>
public sealed record ReviewMarkerLine(
    Point2D StartMm,
    Point2D EndMm,
    IReadOnlyList<string> ReviewEntryIds,
    IReadOnlyList<ElementKey> HostElementIds);
