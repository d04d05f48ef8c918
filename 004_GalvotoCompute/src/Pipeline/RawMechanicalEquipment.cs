/*
 * Carries one mechanical equipment element's data, with the same members as the generic model
 * record.
 */
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

public record RawMechanicalEquipment(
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
    /// Null unless set after construction, such as by an object initializer or a with expression;
    /// Mark likewise defaults to null when omitted.
    /// </summary>
    public RawPoint? OrientationAxis { get; set; }
    public RawSymbolicGraphics? SymbolicGraphics { get; set; }
}
