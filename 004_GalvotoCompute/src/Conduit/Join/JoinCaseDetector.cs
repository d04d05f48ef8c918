using System.Globalization;

namespace Galvoto.Compute.Conduit.Join;

/// <summary>The fitting a combination of two conduits needs.</summary>
public enum JoinCase
{
    /// <summary>Both legs lie along the same line: nothing to add, just confirm the join.</summary>
    InLine,

    /// <summary>Two parallel legs one offset apart, heading the same way: a run between them.</summary>
    ParallelOffset,

    /// <summary>Two parallel legs heading opposite ways.</summary>
    UTurn,

    /// <summary>Two legs whose axes cross.</summary>
    LinesMeet,

    /// <summary>A vertical leg and a horizontal one.</summary>
    Riser,

    /// <summary>Two horizontal legs whose axes pass each other.</summary>
    Kink,

    /// <summary>Any other pair of legs whose axes pass each other.</summary>
    SlopedSkew
}

/// <summary>What kind of join, if any, a pair of conduits needs between their ends.</summary>
public sealed record JoinDetection
{
    /// <summary>The fitting to offer.</summary>
    public required JoinCase Case { get; init; }

    /// <summary>The first conduit's end.</summary>
    public required ConduitEndRay A { get; init; }

    /// <summary>The second conduit's end.</summary>
    public required ConduitEndRay B { get; init; }

    /// <summary>The angle, in degrees, between the two legs' directions.</summary>
    public required double TurnDegrees { get; init; }

    /// <summary>How far the two legs' axes lie apart, in mm: between the parallel axes under
    /// <see cref="JoinCase.ParallelOffset"/> or <see cref="JoinCase.UTurn"/>, at their closest
    /// under <see cref="JoinCase.Riser"/>, <see cref="JoinCase.Kink"/> and
    /// <see cref="JoinCase.SlopedSkew"/>; zero otherwise.</summary>
    public required double AxisGapMm { get; init; }

    /// <summary>What the offered case connects, in words for the reader.</summary>
    public required string Description { get; init; }

    /// <summary>Whether the first conduit's leg runs vertically.</summary>
    public bool AIsRiser => JoinCaseDetector.Kind(A.Outward) == 'V';

    /// <summary><see cref="A"/> then <see cref="B"/> when <see cref="A"/>'s leg runs vertically,
    /// otherwise <see cref="B"/> then <see cref="A"/>.</summary>
    public (ConduitEndRay First, ConduitEndRay Second) RiserAndRun =>
        AIsRiser ? (A, B) : (B, A);
}

/// <summary>A bounded range, from <c>Min</c> to <c>Max</c>.</summary>
public readonly record struct Limit(double Min, double Max);

/// <summary>Deterministic detection of the combination a join between two conduits needs, from
/// the direction each leg has come from and where it ends — axis geometry alone.</summary>
public static class JoinCaseDetector
{
    /// <summary>Inside this, two directions are taken to be parallel, or opposite.</summary>
    const double ParallelDegrees = 0.5;

    /// <summary>Legs whose axes come within this of each other are taken to be on one line.</summary>
    const double AxisToleranceMm = 5.0;

    /// <summary>Detects between the two closest free ends of the two conduits.</summary>
    public static bool TryDetect(IReadOnlyList<ConduitEndRay> firstConduitEnds,
        IReadOnlyList<ConduitEndRay> secondConduitEnds,
        out JoinDetection? detection, out string refusal)
    {
        detection = null;

        // This is checked first because First() below throws on an empty sequence.
        if (firstConduitEnds.Count == 0 || secondConduitEnds.Count == 0)
        {
            refusal = "Each conduit needs a free end, one that is not connected to anything.";
            return false;
        }

        // Every pairing is measured. On a tie in distance OrderBy keeps input order, so the pair
        // listed earliest wins.
        var (a, b) = firstConduitEnds
            .SelectMany(first => secondConduitEnds.Select(second => (First: first, Second: second)))
            .OrderBy(pair => (pair.Second.Point - pair.First.Point).Length)
            .First();

        detection = Detect(a, b);
        // Detection stays null whenever false is returned, and the refusal is empty on success.
        refusal = "";
        return true;
    }

    /// <summary>Detects between two ends already chosen, without the closest-pair search.</summary>
    static JoinDetection Detect(ConduitEndRay a, ConduitEndRay b)
    {
        // A's leg heads out of its end; B's leg is reversed so it heads into its end, so both
        // read as one run from A toward B.
        var directionA = a.Outward.Normalize();
        var directionB = -b.Outward.Normalize();

        // The turn is the angle between those two directions.
        var turn = directionA.AngleDegreesTo(directionB);

        JoinDetection Make(JoinCase joinCase, double axisGap, string description) => new()
        {
            Case = joinCase,
            A = a,
            B = b,
            TurnDegrees = turn,
            AxisGapMm = axisGap,
            Description = description
        };

        // From A's end to B's end.
        var toB = b.Point - a.Point;

        // Directions within ParallelDegrees of each other, or of opposite, are parallel: the gap
        // between their axes is the part of toB square to A's direction.
        if (turn < ParallelDegrees || turn > 180.0 - ParallelDegrees)
        {
            // This strips the part of toB along A's axis. For example, toB (100, 30, 0) with A
            // along X leaves (0, 30, 0), a 30 mm gap.
            var projection = toB - directionA * toB.Dot(directionA);
            var axisGap = projection.Length;

            // Only a same-heading pair counts as in line. Opposite headings on one axis still fall
            // to UTurn with their small gap.
            if (turn < ParallelDegrees && axisGap < AxisToleranceMm)
                return Make(JoinCase.InLine, 0.0, "Same axis, in line");

            return turn < ParallelDegrees
                ? Make(JoinCase.ParallelOffset, axisGap,
                    $"Parallel, same heading, axes {Mm(axisGap)} apart")
                : Make(JoinCase.UTurn, axisGap, $"Parallel, opposite headings, axes {Mm(axisGap)} apart");
        }

        // Parallel pairs must be caught above, because their near-zero cross product would read
        // every one as crossing. Past the 0.5° test the cross product is at least sin 0.5° long,
        // so it normalizes.
        var crossingGap = AxisGap(a.Point, directionA, b.Point, directionB);
        // Crossing axes report a gap of zero, not the small measured one.
        if (crossingGap < AxisToleranceMm)
            return Make(JoinCase.LinesMeet, 0.0, $"Axes cross, turn {Degrees(turn)}");

        // Axes that pass each other: the legs' kinds decide the case.
        var combination = $"{Kind(directionA)}{Kind(directionB)}";
        // The kinds are taken A before B, so "VH" and "HV" both mean a riser. Any pair with an
        // 'S', and a "VV" pair whose turn passes the parallel tolerance, fall to the sloped case.
        return combination switch
        {
            "VH" or "HV" =>
                Make(JoinCase.Riser, crossingGap,
                    $"One vertical, one horizontal, axes {Mm(crossingGap)} apart"),
            // Two horizontal legs.
            "HH" => Make(JoinCase.Kink, crossingGap,
                $"Both horizontal, turn {Degrees(turn)}, axes {Mm(crossingGap)} apart"),
            // Any other pair.
            _ => Make(JoinCase.SlopedSkew, crossingGap,
                $"Sloped leg ({Kind(directionA)} to {Kind(directionB)}), axes {Mm(crossingGap)} apart")
        };
    }

    /// <summary>The gap, in mm, between two 3D axis lines, each anchored at a point and
    /// running along a unit direction: the component of the line joining the two points that
    /// falls across both directions at once.</summary>
    static double AxisGap(MillimetrePoint p1, MillimetreVector d1, MillimetrePoint p2, MillimetreVector d2)
    {
        var between = p2 - p1;
        // Normalizing the cross product makes the dot a distance along the common perpendicular,
        // and Abs drops the sign that depends on argument order. For example, axes through (0,0,0)
        // along X and (0,0,200) along Y are 200 mm apart.
        return Math.Abs(between.Dot(d1.Cross(d2).Normalize()));
    }

    /// <summary>Whether a leg's direction runs horizontal ('H'), vertical ('V') or neither
    /// ('S'), within half a degree either way.</summary>
    internal static char Kind(MillimetreVector direction)
    {
        const double thresholdRadians = 0.5 * Math.PI / 180.0;
        // The Z of a unit direction is the sine of its slope, so sin 0.5° ≈ 0.0087 and cos 0.5° ≈
        // 0.99996 bound the two bands. A zero vector reads as 'H'.
        var verticalComponent = Math.Abs(direction.Normalize().Z);
        if (verticalComponent < Math.Sin(thresholdRadians)) return 'H';
        if (verticalComponent > Math.Cos(thresholdRadians)) return 'V';
        return 'S';
    }

    /// <summary>
    /// Invariant culture fixes the decimal separator whatever the locale. "0" rounds to whole
    /// millimetres and "0.#" to one decimal, so 12.34 becomes "12.3°".
    /// </summary>
    static string Mm(double value) => value.ToString("0", CultureInfo.InvariantCulture) + " mm";
    static string Degrees(double value) => value.ToString("0.#", CultureInfo.InvariantCulture) + "°";
}

/// <summary>The bounded range each numeric parameter of a join may take.</summary>
public static class JoinLimits
{
    /// <summary>The least upper bound a riser's reach range is given.</summary>
    public const double RiserReachMinimumMaxMm = 4000.0;

    /// <summary>The bend radius range every join case takes.</summary>
    public static readonly Limit RadiusMm = new(50, 3000);

    /// <summary>The parallel-offset bend angle range, each way.</summary>
    public static readonly Limit OffsetAngleDeg = new(5, 60);

    /// <summary>A riser-like case's slope, measured from horizontal.</summary>
    public static readonly Limit RiserSlopeDeg = new(5, 75);

    /// <summary>A riser-like case's bend angle.</summary>
    public static readonly Limit RiserTurnDeg = new(15, 90);

    /// <summary>A kink's slope, in degrees.</summary>
    public static readonly Limit KinkSlopeDeg = new(2, 60);

    /// <summary>A kink's setback, in mm.</summary>
    public static readonly Limit KinkSetbackMm = new(100, 1500);

    /// <summary>A skew-offset case's run length.</summary>
    public static readonly Limit SkewReachMm = new(0, 1500);
}
