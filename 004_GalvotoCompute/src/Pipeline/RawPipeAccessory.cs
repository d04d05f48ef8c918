using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Read-only view of one pipe accessory element extracted from a Revit document.
/// </summary>
/// <param name="ElementId">Stable composite (InstanceId, LinkInstanceId, UniqueId) — survives model reload.</param>
/// <param name="FamilyName">Raw Revit FamilyName.</param>
/// <param name="Connectors">All connectors on the accessory.</param>
/// <param name="Origin">Element insertion origin in document feet.</param>
/// <param name="BoundingBox">Tight AABB in document feet.</param>
/// <param name="PlanLines">Line segments from plan-view geometry, used to infer accessory orientation.</param>
/// <param name="Mark">Revit "Tên" parameter when present.</param>
public record RawPipeAccessory(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    string SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint Origin,
    RawBoundingBox BoundingBox,
    IReadOnlyList<RawLineSegment> PlanLines,
    string? Mark = null)
{
    /// <summary>
    /// Grouped plan-view outline points for this family instance.
    /// </summary>
    public IReadOnlyList<RawPoint> PlanOutline { get; set; }

    /// <summary>
    /// True when the accessory is extraction context only and not itself a counted object.
    /// </summary>
    public bool IsTopologyOnly { get; init; }
}
