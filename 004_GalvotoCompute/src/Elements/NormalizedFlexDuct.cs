/*
 * A flexible duct element that requires a length and a plan path. The connected group and plan
 * axis are held separately for the start and the end, so one end can be known without the other.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Elements;

public sealed class NormalizedFlexDuct : NormalizedElement
{
    public required double Length { get; init; }

    public override GeometryFacts Geometry { get; init; }

    public required IReadOnlyList<Point2D> PathPoints { get; init; }

    public double? Diameter { get; init; }

    public double? Width { get; init; }

    public double? Height { get; init; }

    public Configuration.ElementGroup? StartConnectedTo { get; init; }

    public Configuration.ElementGroup? EndConnectedTo { get; init; }

    public Vector2D? StartConnectorPlanAxis { get; init; }

    public Vector2D? EndConnectorPlanAxis { get; init; }

    /// <summary>
    /// This value is optional and stays null when not supplied.
    /// </summary>
    public double? InsulationThickness { get; init; }
}
