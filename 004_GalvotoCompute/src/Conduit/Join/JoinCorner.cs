namespace Galvoto.Compute.Conduit.Join;

/// <summary>
/// An elbow at one corner.
/// </summary>
public sealed record JoinCorner
{
    /// <summary>Where its two working lines meet.</summary>
    public required MillimetrePoint Point { get; init; }

    /// <summary>How much the line turns there.</summary>
    public required double BendDegrees { get; init; }

    /// <summary>
    /// Flat when the bend stays level or the line runs straight through, Vertical when it turns in
    /// an upright plane, and Tilted otherwise.
    /// </summary>
    public required BendPlane Plane { get; init; }

    /// <summary>The radius it is given — or the radius its shape has.</summary>
    public required double RadiusMm { get; init; }

    /// <summary>
    /// How far the elbow takes up the line at each end: the tangent a
    /// bend of <see cref="BendDegrees"/> and <see cref="RadiusMm"/>
    /// pulls the line in by, plus the elbow's stub. Zero in line.
    /// </summary>
    public required double TangentMm { get; init; }
}
