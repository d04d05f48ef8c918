using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
/// Pure computed member of a single pipe group.
/// Rhino-free: all values derived from geometry math.
/// </summary>
/// <param name="ElementId">Stable element identifier.</param>
/// <param name="DiameterMm">Pipe diameter in millimetres.</param>
/// <param name="SystemAbbreviation">MEP system abbreviation.</param>
/// <param name="CenterElevationMm">Centreline elevation in mm above reference.</param>
/// <param name="SidewaysPositionMm">Signed perpendicular distance from the group main line (mm).</param>
/// <param name="PlanPositionMm">Plan position in canonical coordinates (2D).</param>
/// <param name="AlongStartMm">Start along-run parameter.</param>
/// <param name="AlongEndMm">End along-run parameter.</param>
public sealed record PipeGroupMember(
    ElementKey ElementId,
    double DiameterMm,
    string SystemAbbreviation,
    double CenterElevationMm,
    double SidewaysPositionMm,
    Point2D PlanPositionMm,
    double AlongStartMm,
    double AlongEndMm)
{
    // Derived
    public double RadiusMm => DiameterMm / 2.0;

    /// <summary>
    /// Not part of the primary constructor, so it stays null unless set. The sizes below treat null
    /// as no insulation.
    /// </summary>
    public double? InsulationThicknessMm { get; set; }

    // Derived from InsulationThicknessMm
    public double OuterDiameterMm => DiameterMm + 2.0 * (InsulationThicknessMm ?? 0.0);
    public double OuterRadiusMm => OuterDiameterMm / 2.0;
    /// <summary>
    /// Nothing here orders start and end, so a reversed pair gives a negative length. Example: 1200
    /// to 3400 gives 2200.
    /// </summary>
    public double AlongLengthMm => AlongEndMm - AlongStartMm;
}
