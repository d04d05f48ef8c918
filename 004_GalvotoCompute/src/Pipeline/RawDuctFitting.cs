using System.Collections.Generic;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

/// <summary>
/// Raw duct fitting emitted by the C# extractor Gate-0 build.
/// `TurnAngle` carries the fitting's nominal turn angle in degrees
/// (90 for elbows, 180 for U-turns, easily computed from X-direction
/// dot product) so downstream code doesn't have to re-derive it per
/// fitting. `SourceKind` tells downstream which geometry-build path to use.
/// </summary>
public record RawDuctFitting(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    string SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint Origin,
    RawBoundingBox BoundingBox,
    double? TurnAngle,
    IReadOnlyList<RawPoint> PlanOutline,
    IReadOnlyList<RawLineSegment> PlanLines,
    DuctSourceKind SourceKind = DuctSourceKind.Standard,
    string? RevitPartType = null,
    int? RevitPartTypeValue = null,
    bool? IsFabricationStraight = null,
    bool? IsFabricationTap = null,
    bool? IsFabricationBoughtOut = null,
    string? DiagnosticItemCustomId = null,
    string? DiagnosticAlias = null,
    double? TopExtensionMm = null,
    double? BottomExtensionMm = null,
    double? ThroatMm = null)
{
    /// <summary>
    /// Set after construction, so it stays null until assigned; a `with` copy carries its current
    /// value. Record equality and hashing include it, so assigning it changes equality and the hash
    /// code of an instance already used as a key.
    /// </summary>
    public double? CenterlineRadiusMm { get; set; }
}
