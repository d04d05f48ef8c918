namespace Galvoto.Compute.Conduit.DebugSurvey;

/// <summary>
/// One free end of a conduit part. Outward points away from the body: the line
/// keeps travelling that way, so the bend angle is 180 minus the angle between
/// the two outward directions.
/// </summary>
public sealed record NetworkPort
{
    public required MillimetrePoint Origin { get; init; }

    /// <summary>
    /// Need not be unit length, since corner geometry normalizes it. Straight through, the two
    /// outward directions are opposite, a turn of 0; a square elbow turns 90.
    /// </summary>
    public required MillimetreVector Outward { get; init; }

    /// <summary>The connected node; null for a free end.</summary>
    public long? NeighborId { get; init; }

    public string? ExternalCategory { get; init; }
}

public sealed record NetworkNode
{
    public required long Id { get; init; }

    public required NetworkNodeKind Kind { get; init; }

    public required string Label { get; init; }

    public string? PartType { get; init; }

    public double? DiameterMm { get; init; }

    /// <summary>
    /// The chain builder accepts only nodes with exactly two ports; any other count voids the whole
    /// study.
    /// </summary>
    public required IReadOnlyList<NetworkPort> Ports { get; init; }
}

public sealed record BendFact
{
    public required long NodeId { get; init; }

    public required string Label { get; init; }

    /// <summary>Degrees through which the run turns at this bend.</summary>
    public required double AngleDegrees { get; init; }

    /// <summary>The single plane the two sides of the run lie in; none if they do not.</summary>
    public required TurnPlane Plane { get; init; }

    /// <summary>Port to port distance.</summary>
    public double? ChordMm { get; init; }

    /// <summary>
    /// R of tangent T turned through the angle: R = T / tan(AngleDegrees / 2).
    /// </summary>
    public double? ImpliedRadiusMm { get; init; }
}
