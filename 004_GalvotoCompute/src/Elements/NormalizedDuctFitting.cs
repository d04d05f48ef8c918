/*
 * A duct fitting element that requires its connectors. Turn angle, extensions, centerline radius
 * and throat are nullable and stay null when not supplied.
 */
namespace Galvoto.Compute.Elements;

public sealed class NormalizedDuctFitting : NormalizedElement
{
    public required IReadOnlyList<NormalizedConnector> Connectors { get; init; }

    public string? SystemAbbreviation { get; init; }

    public double? TurnAngle { get; init; }

    public double? TopExtensionMm { get; init; }

    public double? BottomExtensionMm { get; init; }

    public double? CenterlineRadiusMm { get; init; }

    public double? ThroatMm { get; init; }

    public override GeometryFacts Geometry { get; init; }
}
