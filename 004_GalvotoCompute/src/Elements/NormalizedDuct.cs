/*
 * A duct element that requires run facts, view geometry, length and three elevations. Width,
 * height, diameter, system, insulation and lining data are all optional.
 */
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Elements;

public sealed class NormalizedDuct : NormalizedElement
{
    public DuctSourceKind SourceKind { get; init; }

    public required DuctRunFacts Run { get; init; }

    public required DuctViewGeometryFacts ViewGeometry { get; init; }

    public override GeometryFacts Geometry { get; init; }

    public double? Width { get; init; }

    public double? Height { get; init; }

    public double? Diameter { get; init; }

    public required double Length { get; init; }

    /// <summary>
    /// Center, bottom and top elevations are assigned independently, and this type does not check
    /// how they relate to each other.
    /// </summary>
    public required double CenterElevation { get; init; }

    public required double BottomElevation { get; init; }

    public required double TopElevation { get; init; }

    public string? SystemAbbreviation { get; init; }

    public double? InsulationThickness { get; init; }

    public string? InsulationTypeName { get; init; }

    public double? LiningThickness { get; init; }

    public string? LiningTypeName { get; init; }
}
