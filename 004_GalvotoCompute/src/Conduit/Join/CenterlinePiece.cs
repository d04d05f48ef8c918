namespace Galvoto.Compute.Conduit.Join;

/// <summary>
/// One piece of the path the new line will travel, once the elbows
/// are put in: a straight, or the arc an elbow makes.
/// </summary>
public abstract record CenterlinePiece;

/// <summary>
/// A straight from Start to End. JoinPlanner adds one only where the gap is over half a millimetre.
/// </summary>
public sealed record CenterlineLine
    (MillimetrePoint Start, MillimetrePoint End) : CenterlinePiece;

/// <param name="Start">Where the piece begins.</param>
/// <param name="StartDirection">The unit direction of travel where it begins.</param>
/// <param name="Centre">The arc's centre.</param>
/// <param name="RadiusMm">The arc's radius.</param>
/// <param name="SweepDegrees">The angle it turns through.</param>
public sealed record CenterlineArc(
    MillimetrePoint Start,
    MillimetreVector StartDirection,
    MillimetrePoint Centre,
    double RadiusMm,
    double SweepDegrees) : CenterlinePiece;
