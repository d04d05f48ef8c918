/*
 * Holds one generic model element's names, system abbreviation, connectors and plan geometry,
 * immutable apart from two settable properties.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

public record RawGenericModel(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    string SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint Origin,
    RawBoundingBox BoundingBox,
    IReadOnlyList<RawPoint> PlanOutline,
    IReadOnlyList<RawLineSegment> PlanLines,
    string? Mark = null)
{
    /// <summary>
    /// Not in the positional constructor, so it stays null until assigned afterward, yet record
    /// equality still compares it.
    /// </summary>
    public RawPoint? OrientationAxis { get; set; }
    public RawSymbolicGraphics? SymbolicGraphics { get; set; }
}
