/*
 * Holds the raw size, connectors, bounding box, curved axis points and plan-view line work read
 * for one flexible duct, as input to later computation.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Width, Height, Diameter and SystemAbbreviation may be null, and InsulationThickness and Mark
/// default to null when omitted, while Length is always given.
/// </summary>
public record RawFlexDuct(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    double? Width,
    double? Height,
    double? Diameter,
    double Length,
    string? SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint StartPoint,
    RawPoint EndPoint,
    RawBoundingBox BoundingBox,
    // 曲線軸線點列（起點→終點）
    IReadOnlyList<RawPoint> PathPoints,
    // 平面視圖的線稿段
    IReadOnlyList<RawLineSegment> PlanLines,
    double? InsulationThickness = null,
    // Revit Mark
    string? Mark = null);
