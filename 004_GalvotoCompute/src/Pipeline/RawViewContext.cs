namespace Galvoto.Compute.Pipeline;

using Galvoto.Compute.Elements;

/// <summary>
/// View metadata for crop and coordinate resolution.
/// </summary>
public record RawViewContext(
    long ViewId,
    string ViewType,
    double Scale,
    bool IsCropped,
    RawBoundingBox CropBox,
    double? CutPlaneElevation,
    RawPoint ViewDirection = null!,
    RawPoint RightDirection = null!,
    RawPoint UpDirection = null!)
{
    /// <summary>
    /// Whether this view is cropped — determines the RCP filtering strategy:
    /// <list type="bullet">
    ///   <item><term>Cropped view</term><description>Push the CropBox AABB into the RCP spatial query grid (AABB ∩ CropBox). Extract ALL geometry from intersecting PointClouds. No Z-slab filtering, no boundary dangling trimming.</description></item>
    ///   <item><term>Non-cropped view</term><description>Query an elevation slab around <see cref="CutPlaneElevation"/> (±0.2m). After cloud extraction, trim dangling segments near the view boundary edges until the boundary is clean.</description></item>
    /// </list>
    /// </summary>
    public bool IsCropped { get; init; } = IsCropped;

    /// <summary>
    /// Declaring this property by hand stops the record from generating it, so this initializer is
    /// the only thing that copies the constructor argument in. Without it, CropBox stays null.
    /// </summary>
    public RawBoundingBox CropBox { get; init; } = CropBox;

    /// <summary>
    /// Nullable: only meaningful when <see cref="IsCropped"/> is <c>false</c>
    /// and the view is a plan view. For cropped elevation/section views,
    /// <see cref="CropBox"/> provides the Z range directly.
    /// </summary>
    public double? CutPlaneElevation { get; init; } = CutPlaneElevation;

    /// <summary>
    /// These three axes default to null despite their non-nullable type. A context built without
    /// them carries null here, so readers must not assume they are set.
    /// </summary>
    public RawPoint ViewDirection { get; init; } = ViewDirection;
    public RawPoint RightDirection { get; init; } = RightDirection;
    public RawPoint UpDirection { get; init; } = UpDirection;

    /// <summary>
    /// Element IDs whose bounding boxes don't intersect this view but SHOULD still be processed as non-blocking walls.
    /// Example: a thin wall in an elevation view where the section cut line passes through it.
    /// CropBoxFilter bypasses spatial filters for these elements.
    /// </summary>
    public IReadOnlyCollection<ElementKey>? NonBlockingElementIds { get; init; }
}
