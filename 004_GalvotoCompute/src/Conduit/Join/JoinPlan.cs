using System.Diagnostics.CodeAnalysis;

namespace Galvoto.Compute.Conduit.Join;

/// User settings for the recipe the detection asked for – what the box's setting
/// form edits, and what is remembered for the next join made. Every recipe has a
/// radius; a riser adds its route, slope, turn and reach, a kink its route, slope
/// and setback, and the sloped skew its reach.
public abstract record JoinOptions
{
    /// The smallest arc a machine bends the conduit to quickly.
    public required double RadiusMm { get; init; }

    /// The settings a join with this detection at this size opens on. The radius is
    /// the one remembered for the size, or the suggested one when there is none.
    /// Each recipe opens at its own last-used settings with that radius; a riser's
    /// reach is counted again from this join's lines. A recipe not used yet opens on
    /// its defaults.
    public static JoinOptions DefaultsFor(JoinDetection detection, double diameterMm, RememberedJoinOptions remembered)
    {
        // The size is rounded to whole millimetres so that near widths share one remembered
        // radius. Math.Round rounds a half to the even neighbour, so 20.5 keys as 20 and 21.5 as
        // 22.
        var sizeKey = (int)Math.Round(diameterMm);
        // A radius remembered for the size always wins over the chart. The chart is read from the
        // unrounded width, so a size off the chart gets twenty times its exact width: 25 mm gives
        // 500, and 12 mm gives the floor of 300.
        var radius = remembered.RadiusBySizeMm.TryGetValue(sizeKey, out var used) ? used
            : SuggestedRadiusMm(diameterMm);
        // A recipe used before keeps its own stored record type and every setting but the radius.
        // Only a riser's reach is worked out again, because it depends on where this join's lines
        // lie. A kink's setback and a skew's reach carry over as they were.
        return remembered.LastByCase.TryGetValue(detection.Case, out var last)
            ? last is RiserOptions riser
                ? riser with { RadiusMm = radius, ReachMm = RiserReachToSquare(detection) }
                : last with { RadiusMm = radius }
            : detection.Case switch
            {
                JoinCase.InLine => new InLineOptions { RadiusMm = radius },
                JoinCase.LinesMeet or JoinCase.UTurn => new RadiusOnlyOptions { RadiusMm = radius },
                JoinCase.ParallelOffset => new ParallelOffsetOptions { RadiusMm = radius, OffsetAngleDeg = 15 },

                // The two open on the route a fresh job uses, at the settings they are
                // first opened on: up the slope for a riser, a climb up to a turn and a
                // drop down for a kink.
                JoinCase.Riser => new RiserOptions { RadiusMm = radius, Route = RiserRoute.SlopedPiece, SlopeDeg = 33, TurnDeg = 90, ReachMm = RiserReachToSquare(detection) },
                JoinCase.Kink => new KinkOptions { RadiusMm = radius, Route = KinkRoute.ClimbWithTurn, SlopeDeg = 15, SetbackMm = 500 },

                _ => new SlopedSkewOptions { RadiusMm = radius, ReachMm = 300 },
            };
    }

    /// The radius a join of a conduit this wide opens on when it has not had one yet:
    /// the tight radius the machine bends each size of conduit to, and twenty widths,
    /// no less than 300, when the size is not on the machine's chart.
    public static double SuggestedRadiusMm(double diameterMm) =>
        (int)Math.Round(diameterMm) switch
        {
            >= 18 and <= 22 => 100,
            >= 34 and <= 38 => 450,
            >= 39 and <= 43 => 850,
            >= 48 and <= 52 => 1020,
            >= 54 and <= 58 => 1200,
            >= 85 and <= 91 => 1800,
            _ => Math.Max(300, 20 * diameterMm),
        };

    /// Along the run, how far the riser's far end stands off the run's near end, so
    /// that once the turn is filled the piece comes to the run line square. Zero when
    /// the riser's end does not stand out along the run.
    private static double RiserReachToSquare(JoinDetection detection)
    {
        // The reach is the distance from the run's near end to the riser's far end, projected onto
        // the run's outward direction.
        var (riser, run) = detection.RiserAndRun;
        // Only the X and Y parts of this offset are used below, so any height difference between
        // the two points adds nothing to the reach.
        var along = riser.Point - run.Point;
        // The direction is normalized so that the dot product below comes out in millimetres along
        // the run. For example, an offset of (300, 400) with an outward direction of (2, 0) gives
        // 300.
        var direction = run.Outward.Normalize();
        // A riser end that sits behind the run's near end gives a negative projection, which is
        // held at zero. The result is rounded to a whole millimetre, so a reach of 299.6 opens as
        // 300.
        return Math.Max(0, Math.Round(along.X * direction.X + along.Y * direction.Y));
    }
}

/// The lines come together.
public sealed record RadiusOnlyOptions : JoinOptions;

/// The lines are in one line.
public sealed record InLineOptions : JoinOptions;

/// The lines are parallel: the pipe comes off the slope at an offset angle first.
public sealed record ParallelOffsetOptions : JoinOptions
{
    /// The angle the pipe leaves the slope at before it is filled.
    public required double OffsetAngleDeg { get; init; }
}

/// The run rises away from the pipe, and the pipe either goes up a sloped piece from
/// the run's level or up vertical with a turn before it.
public sealed record RiserOptions : JoinOptions
{
    /// What the pipe does before the piece that climbs to the run's level.
    public required RiserRoute Route { get; init; }

    /// The slope the climbing piece is on.
    public required double SlopeDeg { get; init; }

    /// The anticlockwise angle the pipe turns through between going down the side of
    /// the building and going out along the run.
    public required double TurnDeg { get; init; }

    /// Along the run, how far the vertical's near end stands back from the end of the
    /// pipe, so that once it is filled the piece comes up to the run's level square.
    public required double ReachMm { get; init; }
}

/// The run drops at a more upright slope: the pipe either turns in near the run and
/// goes down along it on the slope, or climbs to a turn and drops down.
public sealed record KinkOptions : JoinOptions
{
    /// How it joins: turning against the kink (both on the slope) or climbing to a
    /// turn and dropping straight down (vertical at both ends).
    public required KinkRoute Route { get; init; }

    /// The slope the pipe lies on while it runs with the run.
    public required double SlopeDeg { get; init; }

    /// How far back of the kink the two ends (the drop, and the far end of the pipe)
    /// are untouched before they fill.
    public required double SetbackMm { get; init; }
}

/// The rest: the pipe runs down the run's slope and fills up to it with a last arc.
public sealed record SlopedSkewOptions : JoinOptions
{
    /// How far back of the kink the pipe's end is held true before the last arc turns
    /// it onto the run.
    public required double ReachMm { get; init; }
}

/// The settings each join was last made with and the radii each conduit size was
/// last bent to, so a join opens the next time on what the crew used last.
public sealed record RememberedJoinOptions
{
    /// The radius each conduit size (in millimetres across) was last bent to.
    public IReadOnlyDictionary<int, double> RadiusBySizeMm { get; init; } = new Dictionary<int, double>();

    /// The settings each join was last made with, by which case it was.
    public IReadOnlyDictionary<JoinCase, JoinOptions> LastByCase { get; init; } = new Dictionary<JoinCase, JoinOptions>();
}

/// A detection and the numbers it was filled with.
public sealed record JoinPlan
{
    /// The detection the plan was made for.
    public required JoinDetection Detection { get; init; }

    /// The settings this plan was filled with, as the crew chose them.
    public required JoinOptions Options { get; init; }

    /// The arcs and their corners, first to last along the pipe, with the straights
    /// between them along the lines.
    public required IReadOnlyList<JoinCorner> Corners { get; init; }

    /// How far the end of the pipe and the end of the run move along their own lines
    /// when the join is filled – zero where nothing is turned.
    public required double AChangeMm { get; init; }
    /// <summary>
    /// This is the run's counterpart to AChangeMm, measured along the run's own line.
    /// </summary>
    public required double BChangeMm { get; init; }

    /// The straight pieces the filling takes, in order along the pipe. Empty when the
    /// parameters say no.
    public required IReadOnlyList<double> StraightsMm { get; init; }

    /// The pipe's centreline, first to last, with the arcs carrying their own radii
    /// and the straights between them carrying none. Empty when the sums say no.
    public required IReadOnlyList<CenterlinePiece> Centerline { get; init; }

    /// What stands in the way of building the plan; empty when nothing does.
    public required IReadOnlyList<string> Problems { get; init; }

    /// Whether there is a plan with numbers and nothing in the way of them.
    public bool CanBuild => Problems.Count == 0;
}
