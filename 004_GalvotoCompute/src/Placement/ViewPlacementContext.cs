/*
 * Immutable settings one 2D view needs for placement: its kind, scale, coordinate frame, model
 * display limits and annotation boundary. The constructor checks every argument before assigning
 * anything. As a result, an instance never holds a null reference, a scale that is not finite and
 * positive, or a view kind other than floor plan, ceiling plan, section or elevation.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement;

public sealed record ViewPlacementContext
{
    public ViewPlacementContext(
        PipelineViewKind viewKind,
        double viewScale,
        ViewCoordinateFrame coordinateFrame,
        ViewModelDisplayLimits modelDisplayLimits,
        PlacementCropBoundary annotationPlacementBoundary)
    {
        if (viewKind is not (PipelineViewKind.FloorPlan or PipelineViewKind.CeilingPlan or PipelineViewKind.Section or PipelineViewKind.Elevation))
        {
            throw new ArgumentOutOfRangeException(
                nameof(viewKind),
                viewKind,
                "A placement context requires a supported 2D view kind.");
        }

        // NaN needs its own test because NaN <= 0.0 is false; with this check a scale of 0, -1,
        // NaN or infinity throws.
        if (double.IsNaN(viewScale) || double.IsInfinity(viewScale) || viewScale <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(viewScale), "View scale must be finite and positive.");

        ViewKind = viewKind;
        ViewScale = viewScale;
        CoordinateFrame = coordinateFrame ?? throw new ArgumentNullException(nameof(coordinateFrame));
        ModelDisplayLimits = modelDisplayLimits ?? throw new ArgumentNullException(nameof(modelDisplayLimits));
        AnnotationPlacementBoundary = annotationPlacementBoundary
            ?? throw new ArgumentNullException(nameof(annotationPlacementBoundary));
    }

    public PipelineViewKind ViewKind { get; }
    public double ViewScale { get; }
    public ViewCoordinateFrame CoordinateFrame { get; }
    public ViewModelDisplayLimits ModelDisplayLimits { get; }
    public PlacementCropBoundary AnnotationPlacementBoundary { get; }
}
