
/*
 * Immutable preview data for one element: a category, a list of points, two corner points and an
 * optional axis with a radius, all in millimetres.
 */
namespace Galvoto.Compute.Conduit.Join;

public sealed record PreviewMesh
{
    public required long ElementId { get; init; }
    public required string Category { get; init; }
    public required IReadOnlyList<MillimetrePoint> Triangles { get; init; }
    public required MillimetrePoint Min { get; init; }
    public required MillimetrePoint Max { get; init; }
    public PreviewAxis? Axis { get; init; }
}

public sealed record PreviewAxis(MillimetrePoint Start, MillimetrePoint End, double RadiusMm);
