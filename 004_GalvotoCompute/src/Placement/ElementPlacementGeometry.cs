using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them.
/// </summary>
public sealed record ElementPlacementGeometry(
    ElementKey ElementId,
    ElementGroup ElementGroup,
    string InstanceName,
    string FamilyName,
    Point2D Center,
    double Rotation,
    Rect2D BoundingBox,
    OBB? OrientedBox,
    Vector2D PrimaryAxis,
    double PrimaryExtent,
    double SecondaryExtent,
    IReadOnlyList<OBB> FootprintOBBs,
    IReadOnlyList<Point2D[]> FootprintPolygons,
    IReadOnlyList<ElementCollisionLine> VisibleLines,
    IReadOnlyList<ConnectorInfo> Connectors,
    ElementPlacementSemantics Semantics,
    BendGeometry? Bend,
    string? RunId,
    ElementGroup? StartConnectedTo = null,
    ElementGroup? EndConnectedTo = null,
    Vector2D? StartConnectorAxis = null,
    Vector2D? EndConnectorAxis = null,
    double? InsulationThicknessMm = null,
    bool IsCollisionOnly = false,
    // When the element is authored with an explicit top or bottom Extension
    // flange (IFC joint `hasExtension`), the connector index whose cross-section
    // is *widened* across its centreline (the flange rides on top/below of the
    // attached duct). Must mirror the renderer's extension set
    // (ExtensionDetectionService) so check-geometry models overlap exactly as
    // drawn. Null for anything without a top/bottom flange.
    int? TopExtensionConnectorIndex = null,
    int? BottomExtensionConnectorIndex = null)
{
    public PlacementAxisSource PrimaryAxisSource { get; init; }

    /// <summary>
    /// Stays Other when an initializer leaves it unset.
    /// </summary>
    public ShapeClassification ShapeClassification { get; init; } =
        ShapeClassification.Other;

    /// <summary>
    /// Settable, unlike the init-only members, so it can be filled in after construction; record
    /// equality and hashing include it, so changing it alters both.
    /// </summary>
    public string TypeName { get; set; } = string.Empty;

    public Vector2D? InstanceFacingAxis { get; init; }

    public bool UsesObliqueElbowZones { get; init; }

    public bool IsNonBlocking { get; init; }

    public SymbolicPlanGraphics? VisibleGraphics { get; init; }

    public IReadOnlyList<IReadOnlyList<Point2D>>? OccupiedRegions { get; init; }

    /// <summary>
    /// Also settable after construction and part of record equality, where lists compare by
    /// reference, not contents.
    /// </summary>
    public IReadOnlyList<Point2D>? ConcaveOutline { get; set; }
}
