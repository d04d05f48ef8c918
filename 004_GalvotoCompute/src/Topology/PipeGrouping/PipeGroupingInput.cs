using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
/// Pure semantic input row for pipe grouping.
/// Rhino-free: no RhinoObject, no HostObjectId, no RenderMaterialIndex.
/// </summary>
/// <param name="ElementId">Stable element identifier from extractor.</param>
/// <param name="StartPoint">Pipe start point in canonical view coordinates.</param>
/// <param name="EndPoint">Pipe end point in canonical view coordinates.</param>
/// <param name="DiameterMm">Pipe diameter in millimetres.</param>
/// <param name="SystemAbbreviation">MEP system abbreviation (e.g. "HBA").</param>
/// <param name="CenterElevationMm">Centreline elevation in millimetres (Z at pipe midpoint).</param>
public sealed record PipeGroupingInput(
    ElementKey ElementId,
    Point3D StartPoint,
    Point3D EndPoint,
    double DiameterMm,
    string SystemAbbreviation,
    double CenterElevationMm)
{
    /// <summary>True when element is not visible from current view but is physically connected to visible network.</summary>
    public bool IsThroughViewContinuation { get; init; }

    /// <summary>True if pipe has non-zero Z-slope.</summary>
    public bool IsSloped { get; init; }

    /// <summary>Optional insulation thickness in millimetres. Null if not applicable.</summary>
    public double? InsulationThicknessMm { get; set; }
    
    // Derived from InsulationThicknessMm
    public double OuterDiameterMm => DiameterMm + 2.0 * (InsulationThicknessMm ?? 0.0);
    /// <summary>
    /// Outer size includes insulation on both sides, and a null thickness counts as zero. Example:
    /// DiameterMm 100 with 20 mm insulation gives OuterDiameterMm 140 and OuterRadiusMm 70. Both
    /// are computed on every read, so they follow later changes to the settable thickness.
    /// </summary>
    public double OuterRadiusMm => OuterDiameterMm / 2.0;
}
