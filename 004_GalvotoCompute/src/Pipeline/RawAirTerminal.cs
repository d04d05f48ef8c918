namespace Galvoto.Compute.Pipeline;

using Galvoto.Compute.Elements;

/// <summary>
/// Air terminal extracted from the BIM document.
/// </summary>
public record RawAirTerminal(
    ElementKey ElementId,
    string InstanceName,
    string FamilyName,
    string TypeName,
    double Airflow,
    string SystemAbbreviation,
    IReadOnlyList<RawConnector> Connectors,
    RawPoint Origin,
    RawBoundingBox BoundingBox,
    IReadOnlyList<RawPoint> PlanOutline,
    IReadOnlyList<RawLineSegment> PlanLines,
    string? Mark = null)
{
    /// <summary>
    /// Classification outline computed via <see cref="Mechanical.MechanicalComputeUtils.BuildSymbolOutline"/>.
    /// For most air terminals this equals <see cref="PlanOutline"/>. For diffusers with neck stubs
    /// extending beyond the diffuser face, this gives the full geometric footprint for spatial queries.
    /// </summary>
    public IReadOnlyList<RawPoint>? ClassificationOutline { get; set; }

    /// <summary>
    /// Symbol shape computed via <see cref="Mechanical.MechanicalComputeUtils.DetectDiffuserSymbolicGraphics"/>.
    /// </summary>
    public RawSymbolicGraphics? SymbolicGraphics { get; set; }

    /// <summary>
    /// Computed orientation axis — negative of <c>connectors.MinBy(c =&gt; c.Elevation).Direction.Normalized()</c>.
    /// Set by the transform stage before export.
    /// </summary>
    public RawPoint OrientationAxis { get; set; } = null!;
}
