/*
 * Holds one duct accessory's naming, connectors, geometry and path as an immutable record;
 * SourceKind and both diagnostic fields are required, so every construction must set them beside
 * the positional values.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Compute 层内部的风管附件中间数据。
///
/// 不跨进程传输，只承载 <see cref="DuctAccessoryProcessor"/> →
/// <see cref="DuctSystemProcessor"/> 之间的内存传递。
///
/// 与<see cref="RawDuctSegment"/>的关键差别：
/// 1. <see cref="PathPoints"/>可以有两个及以上；
/// 2. SourceKind区分数据来源。
/// </summary>
public record RawDuctAccessory(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    string SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint Origin,
    RawBoundingBox BoundingBox,
    IReadOnlyList<RawPoint> PathPoints,
    IReadOnlyList<RawPoint> PlanOutline,
    IReadOnlyList<RawLineSegment> PlanLines,
    string? Mark = null)
{
    public required DuctSourceKind SourceKind { get; init; }

    /// <summary>
    /// Nullable flags: null means the flag was never assigned, which differs from false.
    /// </summary>
    public bool? IsFabricationStraight { get; init; }

    public bool? IsFabricationTap { get; init; }

    public bool? IsFabricationBoughtOut { get; init; }

    /// <summary>
    /// Required yet nullable: callers must name this explicitly, even when passing null.
    /// </summary>
    public required string? DiagnosticItemCustomId { get; init; }

    public required string? DiagnosticAlias { get; init; }
}
