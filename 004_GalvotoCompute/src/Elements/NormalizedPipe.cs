/*
 * Pipe element with fixed diameter, length and centre elevation, while slope, system abbreviation,
 * endpoints and optional insulation thickness stay settable after creation.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedPipe : NormalizedElement
{
    public override GeometryFacts Geometry { get; init; }
    public required double Diameter { get; init; }
    public required double Length { get; init; }
    public required double CenterElevation { get; init; }
    public double Slope { get; set; }
    public string? SystemAbbreviation { get; set; }
    public required Point3D StartPoint { get; set; }
    public required Point3D EndPoint { get; set; }
    public double? InsulationThicknessMm { get; set; }
}
