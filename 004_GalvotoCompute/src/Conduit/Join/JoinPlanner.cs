namespace Galvoto.Compute.Conduit.Join;

/// <summary>
/// Turns a detected join and the user's options into a plan.
/// </summary>
public static class JoinPlanner
{
    /// <summary>
    /// Bends up to half a degree past 90 still pass, so rounding on a right angle is not reported.
    /// </summary>
    const double MaxBendDegrees = 90.5;
    const double MinBendDegrees = 0.5;
    /// <summary>
    /// Points nearer than 1 mm count as the same point throughout. The centreline uses half of this
    /// to skip slivers.
    /// </summary>
    const double SamePointMm = 1;

    public static JoinPlan Plan(JoinDetection detection, JoinOptions options, ElbowSizing sizing)
    {
        var a = detection.A;
        var b = detection.B;

        // The way the line leaves A, and the way it arrives at B.
        var u = a.Outward.Normalize();
        // Reversed so that u and d both point along the direction of travel from A to B.
        var d = (-b.Outward).Normalize();

        // Each layout accepts only its own options type, and any other pairing throws. Every arm
        // yields at least one corner, which Finish needs when it reads points[0].
        IReadOnlyList<MillimetrePoint> points = (detection.Case, options) switch
        {
            (JoinCase.InLine, InLineOptions) =>
                        [Midpoint(a.Point, b.Point)],

            (JoinCase.LinesMeet, RadiusOnlyOptions) =>
                        [Crossing(a.Point, u, b.Point, d)],

            (JoinCase.ParallelOffset, ParallelOffsetOptions o) =>
                        ParallelOffset(a.Point, u, b.Point, o),

            (JoinCase.UTurn, RadiusOnlyOptions) =>
                        UTurn(a.Point, u, b.Point, Radius(options, sizing) + sizing.StubMm),

            (JoinCase.Riser, RiserOptions o) =>
                        Riser(detection, o),

            (JoinCase.Kink, KinkOptions o) =>
                        Kink(a.Point, u, b.Point, d, o),

            (JoinCase.SlopedSkew, SlopedSkewOptions o) =>
                        [a.Point + u * o.ReachMm, b.Point + (-d) * o.ReachMm],

            _ => throw new ArgumentException(
                        $"{options.GetType().Name} does not belong to {detection.Case}.", nameof(options)),
        };

        return Finish(detection, options, sizing, points);
    }

    /// <summary>
    /// Two corners that cross the sideways offset between the ends at
    /// the chosen angle, placed midway along the reach between them.
    /// </summary>
    static MillimetrePoint[] ParallelOffset(MillimetrePoint a, MillimetreVector u,
                                            MillimetrePoint b, ParallelOffsetOptions options)
    {
        var span = b - a;
        var reach = span.Dot(u);
        var lateral = span - u * reach;

        // Distance along u the angled run covers while crossing the offset: a 100 mm offset at 45°
        // gives 100, at 30° about 173.
        var across = lateral.Length / Math.Tan(Radians(options.OffsetAngleDeg));

        // Centres the angled run on the reach: with reach 500 and across 100, the first corner is
        // 200 past A and the second 300 past A, offset sideways.
        var crossing = a + u * ((reach - across) / 2);

        return [crossing, crossing + u * across + lateral];
    }

    /// <summary>
    /// Two corners side by side, a tangent beyond the further of the
    /// two ends, so the line turns back on itself.
    /// </summary>
    static MillimetrePoint[] UTurn(MillimetrePoint a, MillimetreVector u,
                                   MillimetrePoint b, double tangentMm)
    {
        var span = b - a;
        var reach = span.Dot(u);
        var lateral = span - u * reach;

        // tangentMm is radius plus stub, the room a 90° elbow takes, so the turn clears the
        // further end. If B sits behind A, Max(0, reach) keeps the corners past A.
        var inner = a + u * (Math.Max(0, reach) + tangentMm);

        // The second corner sits level with B across the offset, so the last leg runs straight
        // back to B along -u.
        return [inner, inner + lateral];
    }

    static MillimetrePoint[] Riser(JoinDetection detection, RiserOptions options)
    {
        var (riser, run) = detection.RiserAndRun;

        // Only the horizontal part of the run's way counts, since the riser is reached in plan.
        var leave = Flat(run.Outward).Normalize();
        var toRiser = Flat(riser.Point - run.Point);

        MillimetrePoint nearCorner, farCorner;

        if (options.Route == RiserRoute.FlatTurnThenRise)
        {
            nearCorner = run.Point + leave * options.ReachMm;
            // Height gained over the flat distance left to the riser: 1000 mm at 5° gives about
            // 87.5 mm.
            var rise = Flat(riser.Point - nearCorner).Length *
                       Math.Tan(Radians(options.SlopeDeg));

            // The far corner sits on the riser's vertical line, offset against the way the riser
            // end faces. A riser end with no vertical facing leaves it level with the near corner.
            farCorner = new MillimetrePoint(riser.Point.X, riser.Point.Y,
                                            nearCorner.Z - Math.Sign(riser.Outward.Z) * rise);
        }
        else
        {
            var along = toRiser.Dot(leave);
            var lateral = (toRiser - leave * along).Length;

            // Place the near corner so a leg at TurnDeg meets the riser's line: along 800 and
            // lateral 300 at 45° give 500. Under 1 mm sideways, the corner goes straight to it.
            var nearRun = lateral < SamePointMm
                ? along
                : along - lateral / Math.Tan(Radians(options.TurnDeg));

            nearCorner      = run.Point   + leave * nearRun;
            // The far corner stays at the run's height, directly under or over the riser end.
            farCorner = new MillimetrePoint(riser.Point.X, riser.Point.Y, run.Point.Z);
        }

        // Corners run from A to B, so a riser at A puts its corner first.
        return detection.AIsRiser ? [farCorner, nearCorner] : [nearCorner, farCorner];
    }

    static MillimetrePoint[] Kink(MillimetrePoint a, MillimetreVector u,
                                  MillimetrePoint b, MillimetreVector d, KinkOptions options)
    {
        // Plan-view cross product of the two ways. Near zero they are parallel in plan, and the
        // ends themselves serve as corners.
        var cross = u.X * d.Y - u.Y * d.X;

        if (Math.Abs(cross) < 1e-9)
        {
            return [a, b];
        }

        var span = b - a;

        // Solve a + u·alongA = b + d·alongB in X and Y only. The two points then share a plan
        // position and differ in height.
        var alongA = (span.X * d.Y - span.Y * d.X) / cross;
        var alongB = (span.X * u.Y - span.Y * u.X) / cross;

        var endFromA = a + u * alongA;
        var endFromB = b + d * alongB;

        // Level run needed to make up the height gap at the slope: 200 mm at 30° needs about 346
        // mm.
        var climb = Math.Abs(endFromB.Z - endFromA.Z) / Math.Tan(Radians(options.SlopeDeg));
        var set   = options.SetbackMm;

        // ClimbWithTurn moves the second corner toward B by the climb, and ClimbThenTurn moves the
        // first back toward A. The other two place corners SetbackMm off the crossing.
        return options.Route switch
        {
            KinkRoute.ClimbWithTurn    => [endFromA, endFromB + d * climb],
            KinkRoute.ClimbThenTurn    => [endFromA + (-u) * climb, endFromB],
            KinkRoute.FlatTurnThenKink => [endFromA, endFromA + d * set, endFromB + d * (set + climb)],
            _                          => [endFromA + (-u) * set, endFromB + d * set],
        };
    }

    // --------------------------------------------------------- finish

    /// <summary>
    /// Builds the corners, the straights and the centreline from the
    /// corner points, and lists what keeps the plan from being built.
    /// </summary>
    static JoinPlan Finish(JoinDetection detection, JoinOptions options,
                           ElbowSizing sizing, IReadOnlyList<MillimetrePoint> points)
    {
        var a = detection.A;
        var b = detection.B;

        var u = a.Outward.Normalize();
        var d = (-b.Outward).Normalize();

        // In-line joins have no elbows: zero radius, bend and tangent, and no bend limits.
        var inLine = options is InLineOptions;
        var radius = inLine ? 0 : Radius(options, sizing);

        var problems = new List<string>();

        // Corners that fall on the same point cannot each hold an elbow.
        for (var i = 0; i + 1 < points.Count; i++)
        {
            if ((points[i + 1] - points[i]).Length < SamePointMm)
            {
                problems.Add($"Elbows {i + 1} and {i + 2} land on the same point.");
            }
        }

        // The corners, each with how much the line turns there.
        var corners = new List<JoinCorner>();
        var arcs    = new List<(MillimetreVector Incoming, MillimetreVector Outgoing, double Bend)>();

        for (var i = 0; i < points.Count; i++)
        {
            // The first corner is entered along u and the last left along d. A coincident
            // neighbour falls back to the same, so no zero vector is normalised.
            var incoming = i == 0 ? u : Direction(points[i - 1], points[i], u);
            var outgoing = i == points.Count - 1 ? d : Direction(points[i], points[i + 1], d);

            var bend = inLine ? 0 : incoming.AngleDegreesTo(outgoing);

            arcs.Add((incoming, outgoing, bend));

            corners.Add(new JoinCorner
            {
                Point       = points[i],
                BendDegrees = bend,
                Plane       = PlaneOf(incoming, outgoing),
                RadiusMm    = radius,
                TangentMm   = inLine ? 0 : Tangent(radius, bend) + sizing.StubMm,
            });

            if (!inLine)
            {
                if (bend > MaxBendDegrees)
                {
                    problems.Add($"Elbow {i + 1} would bend {Number(bend)}°. " +
                                 $"A conduit elbow bends at most 90°.");
                }
                else if (bend < MinBendDegrees)
                {
                    problems.Add($"Elbow {i + 1} is almost straight ({Number(bend)}°).");
                }
            }
        }

        // How far each existing end moves, and the straight left at each
        // end. Lengthening is reported positive; shortening, negative.
        var aChange = (points[0] - a.Point).Dot(u);
        // Measured along B's outward way, not d, so a last corner beyond B also counts as
        // lengthening.
        var bChange = (points[points.Count - 1] - b.Point).Dot(b.Outward.Normalize());

        // End straights are the existing conduit plus its change, less the elbow's take-up. Middle
        // straights are the corner gap less both take-ups, for example 500 − 80 − 80 = 340.
        var straights = new List<double> { a.ExistingLengthMm + aChange - corners[0].TangentMm };

        for (var i = 0; i < corners.Count - 1; i++)
        {
            straights.Add((points[i + 1] - points[i]).Length
                          - corners[i].TangentMm - corners[i + 1].TangentMm);
        }

        straights.Add(b.ExistingLengthMm + bChange - corners[corners.Count - 1].TangentMm);

        // Each straight must keep at least the minimum length once the
        // elbows take their room.
        if (problems.Count == 0)
        {
            // Checked only when no corner problem was found, so a broken layout reports its
            // corners alone.
            for (var i = 0; i < straights.Count; i++)
            {
                if (straights[i] < sizing.MinStraightMm)
                {
                    // Straight 0 is A and the last is B. Middle straight i lies between elbows i
                    // and i + 1, counted from one.
                    var where = i == 0 ? "Conduit A"
                              : i == straights.Count - 1 ? "Conduit B"
                              : $"The new conduit between elbows {i} and {i + 1}";

                    problems.Add($"{where} would be {Number(straights[i])} mm long once the elbows take " +
                                 $"their room. It needs at least {Number(sizing.MinStraightMm)} mm. " +
                                 $"Try a smaller radius or move the elbows apart.");
                }
            }
        }

        return new JoinPlan
        {
            Detection = detection,
            Options   = options,

            Corners  = corners,

            AChangeMm = aChange,
            BChangeMm = bChange,

            StraightsMm = straights,

            Centerline = Centerline(a, b, corners, arcs, aChange, bChange),
            Problems   = problems,
        };
    }

    /// <summary>
    /// The path the line will travel once the elbows are in: the
    /// straight each one leaves, and the arc between.
    /// </summary>
    static List<CenterlinePiece> Centerline(
        ConduitEndRay a,
        ConduitEndRay b,
        IReadOnlyList<JoinCorner> corners,
        IReadOnlyList<(MillimetreVector Incoming, MillimetreVector Outgoing, double Bend)> arcs,
        double aChange,
        double bChange)
    {
        // Drawn tangents leave out the stub, which stays part of the straight.
        var tangents = corners
            .Select((corner, i) => Tangent(corner.RadiusMm, arcs[i].Bend))
            .ToArray();

        // Where the tangents either side of a straight would overrun it,
        // the corners at its ends shrink their tangents in proportion so
        // the drawn path still fits.
        var scales = Enumerable.Repeat(1.0, corners.Count).ToArray();

        // Straight i runs out of corner i − 1 and into corner i, so there is one more straight
        // than corners.
        for (var i = 0; i <= corners.Count; i++)
        {
            var change = i == 0            ? a.ExistingLengthMm + aChange
                       : i == corners.Count ? b.ExistingLengthMm + bChange
                       : (corners[i].Point - corners[i - 1].Point).Length;

            var shares = (i > 0 ? tangents[i - 1] : 0) + (i < corners.Count ? tangents[i] : 0);

            if (shares <= change || shares < 1e-9)
            {
                continue;
            }

            // Example: 100 mm of straight between tangents of 80 and 60 scales both corners to
            // about 0.71. A corner keeps the smaller scale from its two straights, and a negative
            // length drops its tangents to zero.
            var scale = Math.Max(0, change) / shares;

            if (i > 0)
            {
                scales[i - 1] = Math.Min(scales[i - 1], scale);
            }

            if (i < corners.Count)
            {
                scales[i] = Math.Min(scales[i], scale);
            }
        }

        var pieces = new List<CenterlinePiece>();

        // Drawing starts at A's end, and each later straight starts where the previous arc ended.
        var at = a.Point;

        for (var i = 0; i < corners.Count; i++)
        {
            var (incoming, outgoing, bend) = arcs[i];
            var tangent = tangents[i] * scales[i];

            // A bend that is straight, folded back, or left with no
            // tangent draws no arc.
            if (bend < 0.01 || bend > 179.9 || tangent < 1e-6)
            {
                continue;
            }

            var before = corners[i].Point + (-incoming) * tangent;

            if ((before - at).Length > SamePointMm / 2)
            {
                pieces.Add(new CenterlineLine(at, before));
            }

            // The arc starts along its incoming way and bulges to the
            // outgoing way's side; its sweep is the plan's bend.
            var radius = tangent / Math.Tan(Radians(bend) / 2);
            // The part of outgoing square to incoming, pointing toward the centre; the bend limits
            // just above keep it from being zero.
            var bulge = (outgoing - incoming * incoming.Dot(outgoing)).Normalize();
            var centre = before + bulge * radius;

            pieces.Add(new CenterlineArc(
                Start: before,
                StartDirection: incoming,
                Centre: centre,
                RadiusMm: radius,
                SweepDegrees: bend));

            at = corners[i].Point + outgoing * tangent;
        }

        if ((b.Point - at).Length > SamePointMm / 2)
        {
            pieces.Add(new CenterlineLine(at, b.Point));
        }

        return pieces;
    }

    /// <summary>
    /// The radius the plan stamps: the user's where the elbow's radius
    /// can be set, otherwise the radius measured from the elbow.
    /// </summary>
    static double Radius(JoinOptions options, ElbowSizing sizing)
        => sizing.RadiusIsSettable ? options.RadiusMm : sizing.MeasuredRadiusMm;

    /// <summary>How far a bend pulls the line in at each end.</summary>
    static double Tangent(double radiusMm, double bendDegrees)
        => radiusMm * Math.Tan(Radians(Math.Min(bendDegrees, 179.9)) / 2);

    /// <summary>
    /// Classifies by the bend axis. A vertical axis means a level bend (Flat), a horizontal axis an
    /// upright one (Vertical), and anything between is Tilted. No turn counts as Flat.
    /// </summary>
    static BendPlane PlaneOf(MillimetreVector incoming, MillimetreVector outgoing)
    {
        var turn = incoming.Cross(outgoing);

        if (turn.Length < 1e-9)
        {
            return BendPlane.Flat;
        }

        var vertical = Math.Abs(turn.Normalize().Z);

        return vertical > 0.999 ? BendPlane.Flat
             : vertical < 0.01  ? BendPlane.Vertical
             :                     BendPlane.Tilted;
    }

    static MillimetreVector Direction(MillimetrePoint from, MillimetrePoint to,
                                      MillimetreVector fallback)
    {
        var span = to - from;

        return span.Length < SamePointMm ? fallback : span.Normalize();
    }

    static MillimetrePoint Crossing(MillimetrePoint p1, MillimetreVector d1,
                                    MillimetrePoint p2, MillimetreVector d2)
    {
        // The closest points of the two lines, and the point midway between them.
        var delta = p1 - p2;
        // Expects unit directions, so 1 − dot² is the squared sine of the angle between the lines.
        var dot = d1.Dot(d2);
        var denominator = 1 - dot * dot;

        var t = (dot * d2.Dot(delta) - d1.Dot(delta)) / denominator;
        var s = (d2.Dot(delta) - dot * d1.Dot(delta)) / denominator;

        return Midpoint(p1 + d1 * t, p2 + d2 * s);
    }

    static MillimetrePoint Midpoint(MillimetrePoint p, MillimetrePoint q) => (p + q) * 0.5;

    static MillimetreVector Flat(MillimetreVector v) => new(v.X, v.Y, 0);

    static double Radians(double degrees) => degrees * Math.PI / 180;

    /// <summary>
    /// Invariant culture with at most one decimal: 90.46 shows as 90.5, and 12.0 as 12.
    /// </summary>
    static string Number(double value) => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
