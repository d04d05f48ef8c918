using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Read-only view of one <c>OST_PipeFitting</c> element extracted from a Revit document.
/// This is the InputCache tier of the pipeline.
/// </summary>
/// <param name="ElementId">Stable composite (InstanceId, LinkInstanceId, UniqueId) — survives model reload.</param>
/// <param name="FamilyName">Raw Revit FamilyName.</param>
/// <param name="Connectors">All connectors on this fitting; order matters for reducer endpoint resolution.</param>
/// <param name="Origin">Element insertion origin in document feet.</param>
/// <param name="BoundingBox">Tight AABB in document feet.</param>
/// <param name="PlanLines">Line segments from plan-view geometry, used for inlet/outlet angle resolution.</param>
/// <param name="Mark">
/// Revit "Tên" parameter (<c>ALL_MODEL_MARK</c>) — the per-instance mark, e.g. <c>P1</c>, <c>P3</c>,
/// <c>P6</c>, <c>P7</c>. Null when the fitting has no mark.
/// </param>
public record RawPipeFitting(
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
    /// Resolved extractor kind.
    /// </summary>
    public DuctSourceKind SourceKind { get; init; }

    /// <summary>
    /// Revit instance <c>Is Straight</c> flag used by duct fabrication fallback geometry.
    /// Null means no evidence was carried.
    /// </summary>
    public bool? IsFabricationStraight { get; init; }

    /// <summary>
    /// Revit instance <c>Is Tap</c> flag used by duct fabrication fallback geometry.
    /// Null means no evidence was carried.
    /// </summary>
    public bool? IsFabricationTap { get; init; }

    /// <summary>
    /// Revit instance <c>Is Bought Out</c> flag used by duct fabrication fallback geometry.
    /// Null means no evidence was carried.
    /// </summary>
    public bool? IsFabricationBoughtOut { get; init; }

    /// <summary>
    /// Diagnostic-only Revit custom item id. Paired with <see cref="DiagnosticAlias"/>.
    /// </summary>
    public string? DiagnosticItemCustomId { get; init; }

    /// <summary>
    /// Diagnostic-only family alias paired with <see cref="DiagnosticItemCustomId"/>.
    /// </summary>
    public string? DiagnosticAlias { get; init; }

    /// <summary>
    /// True when this fitting is topology context only and not itself a counted object.
    /// </summary>
    public bool IsTopologyOnly { get; init; }
}
