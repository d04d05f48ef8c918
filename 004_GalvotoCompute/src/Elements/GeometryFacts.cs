/*
 * Holds the derived geometry for one element and is carried as the Geometry member of each
 * NormalizedElement subtype. The axis vector, slope flag, midpoint, slope value, tag-fit flag and
 * shape classification must be assigned at construction. The bounding boxes, outline, plan lines
 * and symbolic graphics are optional.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Elements;

public sealed record GeometryFacts
{
    public Rect2D? AABB { get; init; }

    public OBB? OBB { get; init; }

    /// <summary>
    /// The property is required but nullable, so it must be assigned, though null is allowed.
    /// </summary>
    public required Vector2D? AxisVector2D { get; init; }

    public Vector3D? ModelAxis3D { get; init; }

    public Vector2D? FacingAxis2D { get; init; }

    public required bool IsSloped { get; init; }

    public bool IsThroughViewContinuation { get; init; }

    public bool IsSteepOffset { get; init; }

    public required Point3D Midpoint { get; init; }

    public required double Slope { get; init; }

    public required bool CanFitInsideTag { get; init; }

    public required ShapeClassification ShapeClassification { get; init; }

    public Point2D[] PlanOutline { get; init; }

    public IReadOnlyList<PlanLine2D> PlanLines { get; init; }

    public SymbolicPlanGraphics? SymbolicGraphics { get; init; }
}
