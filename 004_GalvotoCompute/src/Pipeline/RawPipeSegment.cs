/*
 * Carries one straight pipe run's size, endpoints, connectors and plan lines as a record whose two
 * trailing properties can still be set after construction.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Compute 层内部的管道直段中间数据。
///
/// 不跨进程传输，只承载 <see cref="PipeSegmentProcessor"/> →
/// <see cref="PipeSystemProcessor"/> 之间的内存传递。
/// </summary>
public record RawPipeSegment(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    double Diameter,
    double Length,
    double CenterElevation,
    string SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint StartPoint,
    RawPoint EndPoint,
    RawBoundingBox BoundingBox,
    IReadOnlyList<RawLineSegment> PlanLines,
    string? Mark = null)
{
    /// <summary>
    /// Null means no thickness was given, while Slope falls back to 0.
    /// </summary>
    public double? InsulationThicknessMm { get; set; }
    public double Slope { get; set; }
}
