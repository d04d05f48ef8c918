/*
 * Describes one raw collision element as a positional record. Its identity, group, endpoints,
 * sizes and bounding box come first, and the optional geometry extras follow.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Origin, PathPoints, Connectors and PlanOutline are null when omitted. Record equality compares
/// these lists by reference, so two elements whose lists hold equal points are still unequal.
/// </summary>
public record RawCollisionElement(
    ElementKey ElementId,
    ElementGroup Group,
    string InstanceName,
    RawPoint StartPoint,
    RawPoint EndPoint,
    double? Width,
    double? Height,
    double? Diameter,
    RawBoundingBox BoundingBox,
    double? InsulationThickness = null,
    RawPoint Origin = null!,
    IReadOnlyList<RawPoint> PathPoints = null!,
    IReadOnlyList<RawConnector> Connectors = null!,
    IReadOnlyList<RawPoint> PlanOutline = null!,
    double? TopExtensionMm = null,
    double? BottomExtensionMm = null)
{
    // Optional 2D plan-view hints; both stay null unless set.
    public IReadOnlyList<RawLineSegment>? PlanLines { get; set; }
    /// <summary>
    /// Can be set after construction and is not part of the positional parameters.
    /// </summary>
    public double? CenterlineRadiusMm { get; set; }

    /// <summary>Captured 3D Generic Model geometry. See <see cref="RawSymbolicGraphics"/>.</summary>
    public RawSymbolicGraphics? SymbolicGraphics { get; set; }
}
