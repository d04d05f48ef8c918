/*
 * Works out where the tags and leaders for one run of parallel pipes go in a view, for one chosen
 * side, and returns either a layout or a failed layout that carries a readable reason. Each public
 * entry point goes through ArrangeCore. ArrangeCore checks its arguments, builds the view frame,
 * picks a shape and orders the members outermost first. It then hands off to ArrangeComb (slanted
 * legs into a stack beside the run) or to ArrangeStraightLeaders (legs at stations along the run).
 * When one leader serves the whole group, BundleBlock first merges every member into a single
 * block member, and WithBundle later turns the result into one leader leaving an oval. StackTight,
 * StackBoxesAt and the box helpers are shared by both arrangers.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// Arranges the tags and leaders of a stretch of pipes in a view.
/// Tags are stacked beside the run and every leader runs from its pipe to its tag.
/// Positions are returned in view coordinates; the caller picks which side it wants.
/// </summary>
public static class PipeLeaderArranger
{
    /// <summary>
    /// Output of BundleBlock: a one-element member list, the owner of each stacked row in stacking
    /// order, the oval's across axis and its two radii, and the reading-note text, or null when no
    /// note is wanted.
    /// </summary>
    private sealed record BundleBlockPlan(
        IReadOnlyList<PipeLeaderMember> Members,
        IReadOnlyList<ElementKey> RowElementIds,
        Vector2D AcrossDirection,
        double AcrossRadiusMm,
        double AlongRadiusMm,
        string? NoteText);

    /// <summary>
    /// Orthonormal screen frame. Right is the normalised view-right direction and Up is Right
    /// turned a quarter turn counter-clockwise. Example: with Right (1,0), Up (0,1) and origin
    /// (10,20), ToPlan(3,4) gives (13,24), and RightOf((13,24)) gives back 3.
    /// </summary>
    private readonly record struct ViewFrame(Vector2D Right, Vector2D Up, Point2D OriginMm)
    {
        public static ViewFrame For(PipeLeaderRequest request)
        {
            var right = request.ViewRightDirection.Normalize();
            // If the given right direction normalises to zero length, the frame falls back to
            // (1,0), so every projection below still has a unit axis.
            if (right.Length == 0) right = new Vector2D(1, 0);
            return new ViewFrame(right, right.Rotate90CCW(), request.OriginMm);
        }

        /// <summary>
        /// Converts offsets measured along the frame's Right and Up axes into a plan point.
        /// </summary>
        public Point2D ToPlan(double rightMm, double upMm)
            => OriginMm + Right * rightMm + Up * upMm;

        /// <summary>
        /// Signed distance of a point from the origin along Right. UpOf below does the same along
        /// Up.
        /// </summary>
        public double RightOf(Point2D point) => (point - OriginMm).DotProduct(Right);

        public double UpOf(Point2D point) => (point - OriginMm).DotProduct(Up);
    }

    /// <summary>
    /// Threshold under which a dot product, reach or length is treated as zero. It is used to
    /// detect square or degenerate geometry before anything divides by it.
    /// </summary>
    private const double SquareBendToleranceRate = 1E-09;

    /// <summary>
    /// Slack below 90 degrees that ArrangeComb allows before it calls a leader's turn into its tag
    /// a fold-back.
    /// </summary>
    private const double SquareBendReadingToleranceDegrees = 5;

    /// <summary>
    /// Shortest overload: no offsets and a perpendicular departure, reached through the offsets
    /// overload.
    /// </summary>
    public static PipeLeaderLayout Arrange(
        PipeLeaderRequest request,
        PipeLeaderSide side,
        PipeLeaderSettings settings,
        PipeLeaderShape? forcedShape = null)
        => Arrange(request, side, settings, PipeLeaderOffsets.None, forcedShape);

    /// <summary>
    /// Full overload. It is the only public path that can give a non-perpendicular departure.
    /// </summary>
    public static PipeLeaderLayout Arrange(
        PipeLeaderRequest request,
        PipeLeaderSide side,
        PipeLeaderSettings settings,
        PipeLeaderOffsets offsets,
        PipeLeaderDeparture departure,
        PipeLeaderShape? forcedShape = null)
        => ArrangeCore(request, side, settings, offsets, departure, forcedShape);

    /// <summary>Back-compatible overload; treats departure as perpendicular.</summary>
    public static PipeLeaderLayout Arrange(
        PipeLeaderRequest request,
        PipeLeaderSide side,
        PipeLeaderSettings settings,
        PipeLeaderOffsets offsets,
        PipeLeaderShape? forcedShape = null)
        => ArrangeCore(request, side, settings, offsets, PipeLeaderDeparture.Perpendicular, forcedShape);

    private static PipeLeaderLayout ArrangeCore(
        PipeLeaderRequest request,
        PipeLeaderSide side,
        PipeLeaderSettings settings,
        PipeLeaderOffsets offsets,
        PipeLeaderDeparture departure,
        PipeLeaderShape? forcedShape)
    {
        // The argument checks throw. Every geometric problem after this point is reported through
        // Failed instead.
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (offsets == null) throw new ArgumentNullException(nameof(offsets));
        if (side == null) throw new ArgumentNullException(nameof(side));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        // Only departures from 30 to 90 degrees are accepted. Both arrangers divide by the sine of
        // the angle or by the leg's reach, and a shallower leader would run nearly along the
        // pipes.
        if (departure.AngleDegrees < 30 || departure.AngleDegrees > 90)
            throw new ArgumentOutOfRangeException(nameof(departure), "Pipe leader departure angles must be between 30 and 90 degrees.");

        // Every projection, box and screen comparison below is measured in this one frame.
        var frame = ViewFrame.For(request);
        // The natural shape comes from the run direction. A forced shape replaces it for drawing,
        // but the natural shape is still used below to choose the arranger.
        var stackedStackShape = ShapeFor(request.AlongDirection, frame);
        var shape = forcedShape ?? stackedStackShape;
        // An empty stretch fails here, before any Max, Min or First call that would throw on an
        // empty sequence.
        if (request.Members.Count == 0) return Failed(side, shape, frame, "the stretch has no members");

        // Under the one-leader-per-group convention all members collapse into one block member, so
        // from here on the arrangers see a count of one.
        var bundleBlock = settings.Convention == PipeLeaderConvention.OneLeaderPerGroup
            ? BundleBlock(request, settings, frame, shape)
            : null;
        var members = bundleBlock?.Members ?? request.Members;

        // These signs flip local coordinates so that the chosen side always lies in the positive
        // direction. Values multiplied by a sign from here on are local values.
        var sidewaysSign = side.BlockSide == PipeLeaderBlockSide.PositiveSideways ? 1.0 : -1.0;
        var alongSign = side.AlongSide == PipeLeaderAlongSide.PositiveAlong ? 1.0 : -1.0;
        // Outermost member on the block side comes first; ties are broken by ElementId so the
        // order is repeatable. Index 0 is therefore the pipe nearest the tag block.
        var ordered = members
            .OrderByDescending(member => member.SidewaysPositionMm * sidewaysSign)
            .ThenBy(member => member.ElementId)
            .ToList();

        // The attachments land within the middle 85 per cent of the run.
        var alongStart = System.Math.Min(
            request.AlongStartMm * alongSign, request.AlongEndMm * alongSign);
        // Example: start 100, end 1100 with alongSign -1 gives local values -100 and -1100, so
        // alongStart is -1100 and alongLength is 1000.
        var alongLength = System.Math.Max(
            request.AlongStartMm * alongSign, request.AlongEndMm * alongSign) - alongStart;
        // A zero-length or reversed projection leaves nowhere to attach a leader. The check also
        // keeps the window arithmetic below from going negative.
        if (alongLength <= 0)
            return Failed(side, shape, frame, "the stretch has no projected length for a leader attachment");

        // Takes 7.5 per cent off each end, which leaves the middle 85 per cent. For a length of
        // 1000 the inset is 75 and the window is 850 long, starting 75 in.
        var inset = alongLength * 0.075;
        var windowStart = alongStart + inset;
        var windowLength = alongLength - 2 * inset;
        // This member is the same as ordered[0]. It is picked again here only to measure the outer
        // face of the outermost pipe.
        var stackPipe = members
            .OrderByDescending(member => member.SidewaysPositionMm * sidewaysSign)
            .ThenBy(member => member.ElementId)
            .First();
        // Clearance line for the tag block, measured in local sideways units. Example: a pipe at
        // 200 with radius 30, a minimum offset of 150 and no extra offset gives 380. Only
        // ArrangeStraightLeaders uses it.
        var clearanceSideways = stackPipe.SidewaysPositionMm * sidewaysSign
            + stackPipe.OuterRadiusMm + settings.MinBlockOffsetMm
            + offsets.ExtraBlockOffsetMm;

        // Straight leaders serve a StraightComb, and also a TurnedComb forced onto a run that is
        // naturally elbowed. Every other case, including a TurnedComb on a naturally straight run,
        // goes to ArrangeComb.
        var arrangedStraightLeaders = shape == PipeLeaderShape.StraightComb
            || (shape == PipeLeaderShape.TurnedComb
                && stackedStackShape == PipeLeaderShape.ElbowedComb);
        // Both arrangers are told whether a reading note will be added, so they can reserve room
        // for it before WithBundle places it.
        var result = arrangedStraightLeaders
            ? ArrangeStraightLeaders(
                request, side, shape, settings, offsets, departure, frame, ordered, alongSign, sidewaysSign,
                windowStart, windowLength, clearanceSideways, hasReadingNote: bundleBlock?.NoteText != null)
            : ArrangeComb(request, side, shape, settings, offsets, departure, frame, ordered, alongSign, sidewaysSign,
                windowStart, windowLength, hasReadingNote: bundleBlock?.NoteText != null);

        // The departure is stamped on the result whether it succeeded or failed.
        result = result with { Departure = departure };
        // Bundling rewrites only successful layouts. A failed layout keeps its reason and has no
        // leaders to reroute.
        return bundleBlock != null && result.Succeeded ? WithBundle(result, bundleBlock, settings, frame, request) : result;
    }

    /// <summary>
    /// Tries each side in the order of PipeLeaderSide.All, with no offsets and a perpendicular
    /// departure. Only successes are kept, so the list may be empty.
    /// </summary>
    public static IReadOnlyList<PipeLeaderLayout> ArrangeEverySide(
        PipeLeaderRequest request,
        PipeLeaderSettings settings)
    {
        var layouts = new List<PipeLeaderLayout>(PipeLeaderSide.All.Count);
        foreach (var side in PipeLeaderSide.All)
        {
            var layout = Arrange(request, side, settings);
            if (layout.Succeeded) layouts.Add(layout);
        }

        return layouts;
    }

    /// <summary>
    /// A run that shows more vertical than horizontal on screen gets a StraightComb; otherwise it
    /// gets an ElbowedComb. An exact 45-degree run takes the elbowed shape because the comparison
    /// is strict. Example: along (0.6,0.8) in an unrotated frame gives up 0.8 against right 0.6, so
    /// StraightComb.
    /// </summary>
    private static PipeLeaderShape ShapeFor(Vector2D alongDirection, ViewFrame frame)
    {
        var alongUp = System.Math.Abs(alongDirection.DotProduct(frame.Up));
        var alongRight = System.Math.Abs(alongDirection.DotProduct(frame.Right));
        return alongUp > alongRight ? PipeLeaderShape.StraightComb : PipeLeaderShape.ElbowedComb;
    }

    /// <summary>
    /// Attachments are spaced evenly along the run. Each leg leaves in the departure direction
    /// until it reaches its tag's join line in the stack, then a tail carries it across to a stack
    /// standing beyond the farthest elbow. Any geometry that cannot be drawn cleanly returns Failed
    /// with a reason instead of throwing.
    /// </summary>
    private static PipeLeaderLayout ArrangeComb(
        PipeLeaderRequest request,
        PipeLeaderSide side,
        PipeLeaderShape shape,
        PipeLeaderSettings settings,
        PipeLeaderOffsets offsets,
        PipeLeaderDeparture departure,
        ViewFrame frame,
        IReadOnlyList<PipeLeaderMember> ordered,
        double alongSign,
        double sidewaysSign,
        double windowStart,
        double windowLength,
        bool hasReadingNote)
    {
        var count = ordered.Count;
        // Tags stack along frame Up unless the shape is TurnedComb, where they stack along frame
        // Right. The local functions below swap axes to match.
        var stackIsUp = shape != PipeLeaderShape.TurnedComb;

        // The departure angle tilts the leader from the run direction toward the side's
        // away-from-run direction.
        var departureRadians = departure.AngleDegrees * System.Math.PI / 180.0;
        var outward = request.SidewaysDirection * sidewaysSign;
        var outwardDirection = outward.Normalize();

        var alongUnit = request.AlongDirection.Normalize() * alongSign;
        // Mixes the outward and along directions by the departure angle. At 90 degrees the leg
        // points straight out; at 30 degrees it is about 0.866 along the run and 0.5 outward.
        var departureDirection = outwardDirection * System.Math.Sin(departureRadians)
            + alongUnit * System.Math.Cos(departureRadians);
        var direction = departureDirection.Normalize();

        // Middle and StackOver measure along the stacking axis; Screen and AlongOver measure along
        // the other screen axis, where the tails run.
        double Middle(Point2D point) => stackIsUp ? frame.UpOf(point) : frame.RightOf(point);
        double Screen(Point2D point) => stackIsUp ? frame.RightOf(point) : frame.UpOf(point);
        double StackOver(Vector2D vector) => stackIsUp ? vector.DotProduct(frame.Up) : vector.DotProduct(frame.Right);
        double AlongOver(Vector2D vector) => stackIsUp ? vector.DotProduct(frame.Right) : vector.DotProduct(frame.Up);

        // These are the stack-axis and outward movement per millimetre of leg. Both divide later,
        // so a leg that never changes its stack coordinate, or never leaves the run, fails here.
        var stackReach = StackOver(direction);
        var outwardReach = direction.DotProduct(outwardDirection);
        if (System.Math.Abs(stackReach) <= SquareBendToleranceRate
            || outwardReach <= SquareBendToleranceRate)
            return Failed(side, shape, frame, "the selected departure angle cannot reach this tag stack");

        // The shared rows go first in the walk, and each member's lead tag sits at the end of its
        // slot, when the stack grows toward positive Up for an upright stack or toward negative
        // Right for a turned one.
        var screenStackSign = System.Math.Sign(stackReach);
        var rowsAtWalkStart = stackIsUp ? screenStackSign > 0 : screenStackSign < 0;
        var leadTagAtSlotEnd = rowsAtWalkStart;

        // An angled departure needs extra stand-off so the slanted leaders stay apart
        // across the spread of their joins.
        var extraStandOff = 0.0;
        // Only angled leaders with at least two members need this. A trial stack from zero is
        // enough, because only the differences between neighbouring join lines matter.
        if (!departure.IsPerpendicular && count > 1)
        {
            var trialCentres = StackTight(ordered, request.SharedRows, rowsAtWalkStart, 0, settings.TagGapMm, screenStackSign, leadTagAtSlotEnd).Centres;
            var elbowLines = Enumerable.Range(0, count)
                .Select(k =>
                {
                    var join = JoinOffsetOnScreen(ordered[k], shape);
                    return trialCentres[k] + (stackIsUp ? join.Y : join.X);
                })
                .ToArray();
            // Here count is above one, so the range is not empty and Max cannot throw.
            var offsetSpread = Enumerable.Range(1, count - 1)
                .Max(k => System.Math.Abs(elbowLines[k] - elbowLines[k - 1]));
            var alongRecede = System.Math.Abs(AlongOver(alongUnit));
            if (alongRecede <= SquareBendToleranceRate)
                return Failed(side, shape, frame,
                    "the run cannot separate the angled leader tails");
            // Converts the widest gap between neighbouring join lines into extra pitch along the
            // run. Example: a spread of 10, AlongOver(direction) of 0.5, stackReach of 0.866 and
            // alongRecede of 1 give about 5.77 mm.
            extraStandOff = offsetSpread * System.Math.Abs(AlongOver(direction) / stackReach) / alongRecede;
        }
        // The extra stand-off raises both the preferred pitch and the floor, so angled leaders
        // keep their separation even when they are squeezed.
        var pitchMm = settings.LegSpacingMm + extraStandOff;
        var floorMm = settings.MinLegSpacingMm + extraStandOff;
        var gapMm = pitchMm;
        if (count > 1)
        {
            // Example: four members with a pitch of 100 need 300 mm; in a 250 mm window the gap
            // becomes 83.3. That passes a 60 mm floor but fails a 90 mm one.
            if ((count - 1) * gapMm > windowLength) gapMm = windowLength / (count - 1);
            if (gapMm < floorMm)
                return Failed(side, shape, frame,
                    $"{count} angled leaders need {(count - 1) * floorMm:0} mm of run "
                    + $"at the {floorMm:0} mm floor, but only {windowLength:0} mm is usable");
        }

        // The leg span is centred in the window, and the caller's shift is limited so the span
        // never leaves it. Example: a window of 850 and a span of 300 give maxShift 275, and a
        // requested 400 is cut to 275.
        var totalSpan = (count - 1) * gapMm;
        var maxShift = System.Math.Max(0, (windowLength - totalSpan) / 2);
        var shift = Clamp(offsets.AlongShiftMm * alongSign, maxShift);
        var centreStart = windowStart + (windowLength - totalSpan) / 2 + shift;

        // Despite the name, these are the attachment stations along the run. Member 0 gets the
        // largest local along value and the last member gets centreStart.
        var elbowAlong = new double[count];
        for (var i = 0; i < count; i++)
            elbowAlong[i] = centreStart + (count - 1 - i) * gapMm;

        var attachPoints = new Point2D[count];
        for (var i = 0; i < count; i++)
            attachPoints[i] = ToPlan(request, alongSign, sidewaysSign, elbowAlong[i], ordered[i].SidewaysPositionMm * sidewaysSign);

        // Farthest point, in the stack's growth direction, that any pipe's outer face reaches at
        // its attachment. Multiplying by the sign turns that into a plain Max.
        var stackLower = Enumerable.Range(0, count)
            .Max(k => screenStackSign * (Middle(attachPoints[k]) + StackOver(outwardDirection * ordered[k].OuterRadiusMm)));

        // Room for the reading note is reserved in front of the members only when shared rows do
        // not already take the start of the walk.
        var noteBand = hasReadingNote && !rowsAtWalkStart
            ? settings.TagGapMm + ReadingNoteBandMm(request, ordered[0])
            : 0;
        // Multiplying by the sign again returns stackLower to a screen coordinate. The ratio
        // stackReach/outwardReach converts the required outward clearance into movement along the
        // stack axis; at 90 degrees with an upright leg, a clearance of 150 becomes 150.
        var stackStart = screenStackSign * stackLower
            + stackReach / outwardReach
                * (settings.MinBlockOffsetMm + offsets.ExtraBlockOffsetMm)
            + screenStackSign * noteBand;
        var positioned = StackTight(ordered, request.SharedRows, rowsAtWalkStart, stackStart, settings.TagGapMm, screenStackSign, leadTagAtSlotEnd);
        var relativeCentres = positioned.Centres;
        var rowCentres = positioned.RowCentres;

        // Every leg must reach its pipe's minimum arrow leg; the stack moves out by the
        // largest shortfall.
        var maximumLowJoin = 0.0;
        for (var i = 0; i < count; i++)
        {
            var join = JoinOffsetOnScreen(ordered[i], shape);
            var joinMiddle = stackIsUp ? join.Y : join.X;
            // Leg length needed for this member to reach its join line, measured along the leg
            // direction.
            var lowLegAlong = (relativeCentres[i] + joinMiddle - Middle(attachPoints[i])) / stackReach;
            if (settings.Convention == PipeLeaderConvention.OneLeaderPerTag)
                maximumLowJoin = System.Math.Max(maximumLowJoin, ordered[i].MinimumArrowLegMm - lowLegAlong);
        }

        if (maximumLowJoin > 0)
        {
            // Example: a minimum leg of 50 and a shortest leg of 30 leave a shortfall of 20. The
            // stack moves 20 × stackReach, which lengthens every leg by 20.
            stackStart += stackReach * maximumLowJoin;
            positioned = StackTight(ordered, request.SharedRows,
                rowsAtWalkStart, stackStart, settings.TagGapMm, screenStackSign, leadTagAtSlotEnd);
            relativeCentres = positioned.Centres;
            rowCentres = positioned.RowCentres;
        }

        var elbowPoints = new Point2D[count];
        var legLengths = new double[count];
        var joinAlongTails = new double[count];
        var lineTailLow = 0.0;

        for (var i = 0; i < count; i++)
        {
            var join = JoinOffsetOnScreen(ordered[i], shape);
            var joinMiddle = stackIsUp ? join.Y : join.X;
            joinAlongTails[i] = stackIsUp ? join.X : join.Y;
            var joinLow = relativeCentres[i] + joinMiddle;
            // Join lines must advance strictly in the stack's growth direction, in member order.
            // Equal or reversed lines mean two neighbouring leaders would touch or cross.
            if (i > 0 && screenStackSign * (joinLow - lineTailLow) <= 0)
                return Failed(side, shape, frame,
                    $"pipe {ordered[i].ElementId} joins its leader {System.Math.Abs(joinLow - lineTailLow):0} mm the wrong side of "
                    + $"pipe {ordered[i - 1].ElementId}'s, so the two leaders would cross");
            lineTailLow = joinLow;

            var legAlong = (joinLow - Middle(attachPoints[i])) / stackReach;
            legLengths[i] = legAlong;
            // The elbow lies at the attachment plus the leg length along the unit departure
            // direction.
            elbowPoints[i] = attachPoints[i] + direction * legAlong;
        }

        // The legs may differ in length only up to MaxToothSpreadMm. The negated comparison also
        // fails when the spread is NaN.
        var maximumArrowLegLimit = System.Linq.Enumerable.Max(legLengths) - System.Linq.Enumerable.Min(legLengths);
        if (!(maximumArrowLegLimit <= settings.MaxToothSpreadMm))
            return Failed(side, shape, frame,
                $"the run is too close to square with the stack: the leaders would fan out "
                + $"over {maximumArrowLegLimit:0} mm, past the {settings.MaxToothSpreadMm:0} mm limit");

        // leanSign records which way the run points along the tail axis. The angle between the leg
        // and the backward run direction must not fall below 85 degrees. Example: a leg cosine of
        // 0.1 gives 95.7 degrees and passes; a cosine of -0.1 gives 84.3 degrees and fails.
        var leanSign = AlongOver(request.AlongDirection * alongSign) >= 0 ? 1.0 : -1.0;
        var cosAngleToRun = leanSign * AlongOver(direction);
        var boundLimit = 180 * System.Math.Acos(Clamp(-cosAngleToRun, 1)) / System.Math.PI;
        if (boundLimit < 90 - SquareBendReadingToleranceDegrees)
            return Failed(side, shape, frame,
                $"the run leans against this end of itself, so every leader would fold back "
                + $"into its tag through {boundLimit:0} degrees instead of opening out");

        // The stack stands beyond the farthest elbow, clear of it by the minimum tail
        // plus whatever the joins reach back behind the legs.
        var clearAlong = leanSign > 0 ? elbowPoints.Max(Screen) : elbowPoints.Min(Screen);
        var maximumJoinTailBeyondLeg = System.Math.Max(0, Enumerable.Range(0, count)
            .Max(k => -leanSign * joinAlongTails[k]));
        var stackAlong = clearAlong + leanSign * (settings.MinTailLengthMm + maximumJoinTailBeyondLeg);

        var nearEdges = new Point2D[count];
        var joinPoints = new Point2D[count];
        for (var i = 0; i < count; i++)
        {
            // All near edges share the one tail-axis coordinate, so the tags line up; only their
            // stack coordinate differs.
            nearEdges[i] = stackIsUp
                ? frame.ToPlan(stackAlong, relativeCentres[i])
                : frame.ToPlan(relativeCentres[i], stackAlong);
            joinPoints[i] = JoinPointOf(frame, ordered[i], shape, nearEdges[i]);
        }

        // Compare the drawn segments directly, joins and all, so the caller can take
        // another arrangement before anything is written.
        for (var i = 0; i < count; i++)
        {
            for (var j = 0; j < count; j++)
            {
                if (i == j) continue;
                var cuts = SegmentsCross(attachPoints[i], elbowPoints[i], elbowPoints[j], joinPoints[j]);
                if (cuts)
                    return Failed(side, shape, frame,
                        $"pipe {ordered[i].ElementId}'s leader would cut across pipe {ordered[j].ElementId}'s once both join their tags where Revit joins them");
            }
        }

        var leaders = new List<PipeLeader>(count);
        for (var i = 0; i < count; i++)
        {
            var tagNearEdge = nearEdges[i];
            // The last argument decides which way the boxes grow, away from the elbow.
            var tagBoxes = StackBoxesAt(frame, shape, tagNearEdge, elbowPoints[i], ordered[i].Tags, settings.TagGapMm);

            leaders.Add(new PipeLeader(
                ordered[i].ElementId,
                attachPoints[i],
                elbowPoints[i],
                tagNearEdge,
                Union(tagBoxes))
            {
                StackedTagBoxes = tagBoxes,
                TagJoinPoint = joinPoints[i],
            });
        }

        // Shared rows stand on the same tail line as the tags. The last elbow decides which way
        // their boxes grow.
        var sharedRowBoxes = new List<PipeLeaderSharedRowBox>();
        for (var row = 0; row < request.SharedRows.Count; row++)
        {
            var cut = rowCentres[row];
            var rowEdge = stackIsUp ? frame.ToPlan(stackAlong, cut) : frame.ToPlan(cut, stackAlong);
            var rowBox = StackBoxesAt(frame, shape, rowEdge, elbowPoints[elbowPoints.Length - 1],
                new[] { request.SharedRows[row].Tag }, settings.TagGapMm)[0];
            sharedRowBoxes.Add(new PipeLeaderSharedRowBox(row, rowBox));
        }

        // The gap actually used is reported as the leg spacing, together with the shift allowance
        // so the caller knows how far the run can still slide.
        return Succeeded(side, shape, frame, gapMm, leaders, maxShift, offsets, sharedRowBoxes);
    }

    /// <summary>
    /// Leaders leave the pipes at stations along the run and, where needed, bend into a
    /// tag block stacked beside the run. Stations that do not fit the usable window are
    /// scaled into it.
    /// </summary>
    private static PipeLeaderLayout ArrangeStraightLeaders(
        PipeLeaderRequest request,
        PipeLeaderSide side,
        PipeLeaderShape shape,
        PipeLeaderSettings settings,
        PipeLeaderOffsets offsets,
        PipeLeaderDeparture departure,
        ViewFrame frame,
        IReadOnlyList<PipeLeaderMember> ordered,
        double alongSign,
        double sidewaysSign,
        double windowStart,
        double windowLength,
        double clearanceSideways,
        bool hasReadingNote)
    {
        // A turned shape stacks along Right with tails along Up; otherwise it stacks along Up with
        // tails along Right. alongOnStack is the run's screen component on the stacking axis, and
        // the stack grows whichever way the run goes.
        var count = ordered.Count;
        var alongUnit = request.AlongDirection.Normalize() * alongSign;
        var outwardDirection = (request.SidewaysDirection * sidewaysSign).Normalize();
        var turned = shape == PipeLeaderShape.TurnedComb;
        var stackAxis = turned ? frame.Right : frame.Up;
        var tailAxis = turned ? frame.Up : frame.Right;
        var alongOnStack = alongUnit.DotProduct(stackAxis);
        var stackIncreasing = alongOnStack > 0;
        // tailSign is the screen direction, along the tail axis, that points away from the pipes
        // on the chosen side.
        var tailSign = System.Math.Sign(outwardDirection.DotProduct(tailAxis));

        double StackOf(Point2D point) => turned ? frame.RightOf(point) : frame.UpOf(point);
        double TailOf(Point2D point) => turned ? frame.UpOf(point) : frame.RightOf(point);
        double StackJoin(Vector2D join) => turned ? join.X : join.Y;
        double TailJoin(Vector2D join) => turned ? join.Y : join.X;
        Point2D OnScreen(double stack, double tail) => turned ? frame.ToPlan(stack, tail) : frame.ToPlan(tail, stack);

        // The stack is built from zero in relative coordinates; stackOffset moves it into place
        // later. The scale is plus or minus 1 so the walk follows the run.
        var stacked = StackTight(ordered, request.SharedRows, stackIncreasing, 0, settings.TagGapMm, stackIncreasing ? 1 : -1, stackIncreasing);
        var relativeCentres = stacked.Centres;
        var relativeRowCentres = stacked.RowCentres;

        // The extra block offset is removed here and added to the tail line at the end, so it
        // moves the tags without lengthening the legs.
        var elbowSideways = clearanceSideways - offsets.ExtraBlockOffsetMm;
        // With one leader per tag the elbow line moves outward until every pipe gets its minimum
        // arrow leg.
        if (settings.Convention == PipeLeaderConvention.OneLeaderPerTag)
        {
            foreach (var member in ordered)
                elbowSideways = System.Math.Max(elbowSideways, member.SidewaysPositionMm * sidewaysSign + member.MinimumArrowLegMm);
        }

        var departureRadians = departure.AngleDegrees * System.Math.PI / 180.0;
        // The cotangent turns a rise into a set-back along the run: 0 at 90 degrees, 1 at 45
        // degrees, and about 1.73 at the 30-degree limit.
        var cotangent = System.Math.Cos(departureRadians) / System.Math.Sin(departureRadians);
        var maximumRise = ordered.Max(member => elbowSideways - member.SidewaysPositionMm * sidewaysSign);

        var elbowSidewaysOf = new double[count];
        var elbowAlongOf = new double[count];
        var stations = new double[count];
        for (var i = 0; i < count; i++)
        {
            var sideways = ordered[i].SidewaysPositionMm * sidewaysSign;
            // Perpendicular legs rise until every elbow sits on one sideways line. Angled legs all
            // rise by the largest rise, so they stay parallel and equally long.
            var rise = departure.IsPerpendicular ? elbowSideways - sideways : maximumRise;
            elbowSidewaysOf[i] = sideways + rise;
            // The elbow's stack coordinate is taken at along 0, so elbowAlongOf is an offset that
            // alongBase later moves into place.
            var elbowStack = StackOf(ToPlan(request, alongSign, sidewaysSign, 0, elbowSidewaysOf[i]));
            var join = JoinOffsetOnScreen(ordered[i], shape);
            elbowAlongOf[i] = (relativeCentres[i] + StackJoin(join) - elbowStack) / alongOnStack;
            // The attachment station lies behind the elbow by the rise times the cotangent.
            // Example: a rise of 200 at 60 degrees puts it about 115 mm back.
            stations[i] = elbowAlongOf[i] - rise * cotangent;
        }

        var firstStation = stations.Min();
        var lastStation = stations.Max();
        var middleStation = (firstStation + lastStation) / 2;
        var stationSpan = lastStation - firstStation;
        // Stations are scaled into the window only when there is no reading note. Example: a span
        // of 1000 in a window of 850 gives a scale of 0.85.
        var squeezed = !hasReadingNote && stationSpan > windowLength;
        var stationScale = squeezed ? windowLength / stationSpan : 1.0;

        double maxShift;
        double alongBase;
        // With a reading note the block is placed against the window's centre plus the shift. The
        // stack edge stands clear of the note, on the near or far side depending on the growth
        // direction, and the result is converted back to along units.
        if (hasReadingNote)
        {
            maxShift = windowLength / 2;
            var shift = Clamp(offsets.AlongShiftMm * alongSign, maxShift);
            var centreAlong = windowStart + windowLength / 2 + shift;
            var centreStack = StackOf(ToPlan(request, alongSign, sidewaysSign, centreAlong, elbowSideways));
            var noteClearance = settings.TagGapMm + ReadingNoteBandMm(request, ordered[0]) / 2;
            var stackHeight = ordered.Sum(member => member.TagHeightMm)
                + (count - 1) * settings.TagGapMm
                + request.SharedRows.Sum(row => settings.TagGapMm + row.Tag.TagHeightMm);
            alongBase = (stackIncreasing ? centreStack - stackHeight - noteClearance : centreStack + noteClearance) / alongOnStack;
        }
        else
        {
            // Without a note, the middle station goes to the window centre plus the shift.
            // maxShift is whatever space is left once the scaled span is centred.
            var scaledSpan = stationSpan * stationScale;
            maxShift = System.Math.Max(0, (windowLength - scaledSpan) / 2);
            var shift = Clamp(offsets.AlongShiftMm * alongSign, maxShift);
            alongBase = windowStart + windowLength / 2 + shift - middleStation;
        }

        // Smallest scaled gap between neighbouring stations. It is 0 for a single member, and the
        // floor is enforced only when the stations were squeezed.
        var sortedStations = stations.OrderBy(station => station).ToArray();
        var legSpacingUsed = count > 1
            ? Enumerable.Range(1, count - 1).Min(k => (sortedStations[k] - sortedStations[k - 1]) * stationScale)
            : 0;
        if (squeezed && legSpacingUsed < settings.MinLegSpacingMm)
            return Failed(side, shape, frame,
                $"{count} leaders need {stationSpan:0} mm between their first and last "
                + $"attachments, and fitting them into the {windowLength:0} mm usable would leave "
                + $"only {legSpacingUsed:0} mm between two, below the {settings.MinLegSpacingMm:0} mm floor");

        // An unbent leader runs straight from its attachment to its tag, with no elbow and no
        // tail. That is possible only when the legs are perpendicular, unsqueezed and square to
        // the tail axis.
        var bent = squeezed
            || !departure.IsPerpendicular
            || System.Math.Abs(tailAxis.DotProduct(alongUnit)) > SquareBendToleranceRate;
        var tailLength = bent ? settings.MinTailLengthMm : 0;
        var stackOffset = alongBase * alongOnStack;
        var attachPoints = new Point2D[count];
        var elbowPoints = new Point2D[count];
        // The tail line starts at the far extreme so that the first member's tail end always
        // replaces it.
        var tailLine = tailSign > 0 ? double.MinValue : double.MaxValue;
        for (var i = 0; i < count; i++)
        {
            // The attachment is scaled and clamped into the window, but the elbow keeps its
            // unscaled position. A squeezed leader therefore slants between its station and its
            // elbow.
            var along = FrameworkCompatibility.Clamp(
                alongBase + middleStation + (stations[i] - middleStation) * stationScale,
                windowStart,
                windowStart + windowLength);
            attachPoints[i] = ToPlan(request, alongSign, sidewaysSign, along, ordered[i].SidewaysPositionMm * sidewaysSign);
            elbowPoints[i] = ToPlan(request, alongSign, sidewaysSign, elbowAlongOf[i] + alongBase, elbowSidewaysOf[i]);
            // An elbow that lies back toward the pipes from its attachment would turn the leader
            // back on itself.
            if (bent && tailSign * (TailOf(elbowPoints[i]) - TailOf(attachPoints[i])) < -SquareBendToleranceRate)
                return Failed(side, shape, frame,
                    $"pipe {ordered[i].ElementId}'s leader would fold back before reaching its tag");

            // Each tail end allows for the minimum tail, less the join offset along the tail axis.
            // The tail line is the farthest tail end, so every tag shares one line.
            var tailEnd = TailOf(elbowPoints[i]) + tailSign * tailLength - TailJoin(JoinOffsetOnScreen(ordered[i], shape));
            tailLine = tailSign > 0 ? System.Math.Max(tailLine, tailEnd) : System.Math.Min(tailLine, tailEnd);
        }

        tailLine += tailSign * offsets.ExtraBlockOffsetMm;

        var leaders = new List<PipeLeader>(count);
        for (var i = 0; i < count; i++)
        {
            var nearEdge = OnScreen(stackOffset + relativeCentres[i], tailLine);
            Point2D? elbow = bent ? elbowPoints[i] : null;
            var tagBoxes = StackBoxesAt(frame, shape, nearEdge, elbow ?? attachPoints[i], ordered[i].Tags, settings.TagGapMm);
            leaders.Add(new PipeLeader(
                ordered[i].ElementId,
                attachPoints[i],
                elbow,
                nearEdge,
                Union(tagBoxes))
            {
                StackedTagBoxes = tagBoxes,
                TagJoinPoint = JoinPointOf(frame, ordered[i], shape, nearEdge),
            });
        }

        // Drawn segments are checked pairwise after the tags are placed, so the tails to the join
        // points are included.
        if (FirstCrossing(leaders) is { } crossing)
            return Failed(side, shape, frame,
                $"pipes {crossing.First.ElementId} and {crossing.Second.ElementId} would have crossing leaders");

        var sharedRowBoxes = new List<PipeLeaderSharedRowBox>();
        for (var row = 0; row < request.SharedRows.Count; row++)
        {
            // Shared rows use the same stack offset and tail line as the member tags.
            var rowEdge = OnScreen(stackOffset + relativeRowCentres[row], tailLine);
            var rowBox = StackBoxesAt(frame, shape, rowEdge,
                bent ? elbowPoints[count - 1] : attachPoints[count - 1],
                new[] { request.SharedRows[row].Tag }, settings.TagGapMm)[0];
            sharedRowBoxes.Add(new PipeLeaderSharedRowBox(row, rowBox));
        }

        // The reported spacing is the scaled minimum gap between stations, not a configured pitch.
        return Succeeded(side, shape, frame, legSpacingUsed, leaders, maxShift, offsets, sharedRowBoxes);
    }

    /// <summary>
    /// Stacks the member tags one after another from <paramref name="stackStartMm"/>, with the
    /// shared rows before or after them, and returns the centre of each member's lead tag and
    /// of each shared row.
    /// </summary>
    private static (double[] Centres, double[] RowCentres) StackTight(
        IReadOnlyList<PipeLeaderMember> ordered,
        IReadOnlyList<PipeLeaderSharedRow> sharedRows,
        bool rowsAtWalkStart,
        double stackStartMm,
        double stackGapMm,
        double scale,
        bool leadTagAtSlotEnd)
    {
        // Example: scale 1, start 0, gap 5, and a member with a slot height of 30 and a lead tag
        // height of 10. Its centre is 5, or 25 when the lead tag sits at the slot end, and the
        // cursor moves to 35. A scale of -1 walks the other way.
        var centres = new double[ordered.Count];
        var rowCentres = new double[sharedRows.Count];
        var cursor = stackStartMm;

        void PlaceRows()
        {
            for (var step = 0; step < sharedRows.Count; step++)
            {
                // When the rows lead the walk they are placed in reverse, so row 0 ends up next to
                // the members.
                var row = rowsAtWalkStart ? sharedRows.Count - 1 - step : step;
                var height = sharedRows[row].Tag.TagHeightMm;
                rowCentres[row] = cursor + scale * height / 2;
                cursor += scale * (height + stackGapMm);
            }
        }

        if (rowsAtWalkStart) PlaceRows();

        for (var i = 0; i < ordered.Count; i++)
        {
            var height = ordered[i].TagHeightMm;
            var leadHeight = ordered[i].LeadTagHeightMm;
            // Lead tag centres are measured from the slot start or from the slot end, and the walk
            // keeps the order of the ordered list.
            centres[i] = cursor + scale * (leadTagAtSlotEnd ? height - leadHeight / 2 : leadHeight / 2);
            cursor += scale * (height + stackGapMm);
        }

        if (!rowsAtWalkStart) PlaceRows();

        return (centres, rowCentres);
    }

    private static IReadOnlyList<PipeLeaderBox> StackBoxesAt(
        ViewFrame frame,
        PipeLeaderShape shape,
        Point2D nearEdge,
        Point2D leaderCameFrom,
        IReadOnlyList<PipeLeaderStackedTag> sizes,
        double stackedTagGapMm)
    {
        // sizes[0] is read below, so sizes must hold at least one tag. The boxes stack down from
        // the first tag's centre line, each running away from the side the leader came from.
        var right = frame.RightOf(nearEdge);
        var up = frame.UpOf(nearEdge);
        var boxes = new List<PipeLeaderBox>(sizes.Count);

        if (shape != PipeLeaderShape.TurnedComb)
        {
            var rightSign = right >= frame.RightOf(leaderCameFrom) ? 1 : -1;
            // Example: a near edge at up 100 with a first tag 20 high puts the top at 110, so the
            // box spans 90 to 110. A second 20-high tag with a gap of 5 spans 65 to 85.
            var top = up + sizes[0].TagHeightMm / 2;
            foreach (var tag in sizes)
            {
                var farRight = right + rightSign * tag.TagWidthMm;
                boxes.Add(new PipeLeaderBox(
                    System.Math.Min(right, farRight),
                    System.Math.Max(right, farRight),
                    top - tag.TagHeightMm,
                    top));
                top -= tag.TagHeightMm + stackedTagGapMm;
            }

            return boxes;
        }

        // A turned stack swaps the axes: tag height runs along Right, tag width runs along Up, and
        // later tags step rightwards.
        var upSign = up >= frame.UpOf(leaderCameFrom) ? 1 : -1;
        var left = right - sizes[0].TagHeightMm / 2;
        foreach (var tag in sizes)
        {
            var farUp = up + upSign * tag.TagWidthMm;
            boxes.Add(new PipeLeaderBox(
                left,
                left + tag.TagHeightMm,
                System.Math.Min(up, farUp),
                System.Math.Max(up, farUp)));
            left += tag.TagHeightMm + stackedTagGapMm;
        }

        return boxes;
    }

    /// <summary>
    /// An explicit note height wins; otherwise the band is as high as the given member's lead tag.
    /// </summary>
    private static double ReadingNoteBandMm(PipeLeaderRequest request, PipeLeaderMember firstRow)
        => request.ReadingNoteSize?.HeightMm ?? firstRow.LeadTagHeightMm;

    /// <summary>
    /// Collects every member's tag rows into one block member carried by a single leader,
    /// with an oval around the members and an optional reading note.
    /// </summary>
    private static BundleBlockPlan BundleBlock(
        PipeLeaderRequest request,
        PipeLeaderSettings settings,
        ViewFrame frame,
        PipeLeaderShape shape)
    {
        // A run that shows mostly vertical separates its pipes across the screen, so members are
        // ordered left to right; otherwise they are ordered from top to bottom. Ties go by
        // ElementId.
        var separatedAcrossScreen = ShapeFor(request.AlongDirection, frame)
            == PipeLeaderShape.StraightComb;
        var turned = shape == PipeLeaderShape.TurnedComb;

        double Station(PipeLeaderMember member)
        {
            var point = request.OriginMm + request.SidewaysDirection * member.SidewaysPositionMm;
            return separatedAcrossScreen ? frame.RightOf(point) : frame.UpOf(point);
        }

        var byStation = separatedAcrossScreen
            ? request.Members.OrderBy(member => Station(member)).ThenBy(member => member.ElementId)
            : request.Members.OrderByDescending(member => Station(member)).ThenBy(member => member.ElementId);

        // allItems and allOwners stay index-aligned: each stacked row is paired with the member
        // that owns it.
        var allItems = new List<PipeLeaderStackedTag>();
        var allOwners = new List<ElementKey>();
        foreach (var member in byStation)
            foreach (var row in member.Tags)
            {
                allItems.Add(row);
                allOwners.Add(member.ElementId);
            }

        // Elevation-only rows that share one binding and all read the same collapse to one row.
        if (allItems.Count > 1
            && allItems.All(row => row.IsElevationOnly)
            && allItems.Select(row => row.BindingKey).Distinct(StringComparer.Ordinal).Count() == 1)
        {
            var rows = new List<string>();
            rows.AddRange(allItems.Select(row => row.Text));
            if (AllReadTheSame(rows))
            {
                allItems = [allItems[0]];
                allOwners = [allOwners[0]];
            }
        }

        // A note is added only when there are several members and several rows and every member
        // owns at least one row. Its text depends on whether the screen separation and the turning
        // differ.
        var noteText = request.Members.Count > 1 && allItems.Count > 1
            && allOwners.Distinct().Count() == request.Members.Count
            ? (separatedAcrossScreen != turned ? "L TO R" : "T TO B")
            : null;

        // Example: members at 0 with radius 20 and at 100 with radius 30 span -20 to 130, so with
        // a margin of 10 the across radius is 85 and the block sits at 55.
        var minSideways = request.Members.Min(member => member.SidewaysPositionMm - member.OuterRadiusMm);
        var maxSideways = request.Members.Max(member => member.SidewaysPositionMm + member.OuterRadiusMm);
        var acrossRadius = (maxSideways - minSideways) / 2 + settings.BundleOvalMarginMm;
        // The block is as wide as its widest row and as high as all rows plus the gaps between
        // them.
        var blockMember = new PipeLeaderMember(
            allOwners[0],
            (minSideways + maxSideways) / 2,
            acrossRadius * 2,
            allItems.Max(row => row.TagWidthMm),
            allItems.Sum(row => row.TagHeightMm) + (allItems.Count - 1) * settings.TagGapMm)
        {
            StackedTags = allItems,
        };

        // The oval's along radius is half the configured oval width; its across axis is the run's
        // sideways direction.
        return new BundleBlockPlan(new[] { blockMember }, allOwners,
            request.SidewaysDirection.Normalize(), acrossRadius, settings.BundleOvalWidthMm / 2,
            noteText);
    }

    /// <summary>
    /// texts[0] is read unguarded, so the list must not be empty. A blank first text never counts
    /// as matching.
    /// </summary>
    internal static bool AllReadTheSame(IReadOnlyList<string> texts)
    {
        var first = texts[0];
        if (string.IsNullOrWhiteSpace(first)) return false;
        return texts.All(text => string.Equals(text, first, StringComparison.Ordinal));
    }

    /// <summary>
    /// Turns an arranged layout into a bundled one: a single leader from the oval around the
    /// members to the tag block, with the reading note placed beside the block.
    /// </summary>
    private static PipeLeaderLayout WithBundle(PipeLeaderLayout layout, BundleBlockPlan block, PipeLeaderSettings settings, ViewFrame frame, PipeLeaderRequest request)
    {
        // The block has a single member, so the layout holds exactly one leader, and it is given
        // the owner of every stacked row.
        var turned = layout.Shape == PipeLeaderShape.TurnedComb;
        var leaderSource = layout.Leaders[0];
        var leader = leaderSource with { StackedTagElementIds = block.RowElementIds };

        // The direction of the drawn tail after the elbow, or null when there is no usable tail.
        var bundleRun = leader.ElbowPoint is { } firstElbow
            ? (leader.DrawnEndPoint - firstElbow).Length <= SquareBendToleranceRate
                ? null : (Vector2D?)(leader.DrawnEndPoint - firstElbow).Normalize()
            : null;

        var rowExtent = Union(leader.StackedTagBoxes);

        // The reading note sits beside the tag block, at the end nearer the leader.
        PipeLeaderReadingNote? readingNote = null;
        // The note is as high as the band and by default as wide as the block. It sits flush with
        // whichever end of the block is nearer the leader's near edge, above the block when
        // upright and to its left when turned.
        if (block.NoteText is { } noteText)
        {
            var noteHeightMm = ReadingNoteBandMm(request, block.Members[0]);
            var stackNear = turned ? rowExtent.UpMinMm : rowExtent.RightMinMm;
            var stackFar = turned ? rowExtent.UpMaxMm : rowExtent.RightMaxMm;
            var noteWidthMm = request.ReadingNoteSize?.WidthMm ?? (stackFar - stackNear);
            var bracketCentre = turned
                ? frame.UpOf(leader.TagNearEdgePoint)
                : frame.RightOf(leader.TagNearEdgePoint);
            var noteStackStart = System.Math.Abs(bracketCentre - stackNear) <= System.Math.Abs(bracketCentre - stackFar)
                ? stackNear
                : stackFar - noteWidthMm;
            var noteGap = settings.TagGapMm;
            readingNote = new PipeLeaderReadingNote(
                noteText,
                turned
                    ? new PipeLeaderBox(rowExtent.RightMinMm - noteGap - noteHeightMm, rowExtent.RightMinMm - noteGap, noteStackStart, noteStackStart + noteWidthMm)
                    : new PipeLeaderBox(noteStackStart, noteStackStart + noteWidthMm, rowExtent.UpMaxMm + noteGap, rowExtent.UpMaxMm + noteGap + noteHeightMm))
            {
                TextDirectionMm = turned ? frame.Up : frame.Right,
            };
        }

        var alongUnit = request.AlongDirection.Normalize();
        // Records whether the run lies mostly along the stacking axis, which decides how the
        // leader is slid below.
        var runAlongStack = turned
            ? System.Math.Abs(alongUnit.DotProduct(frame.Right)) > System.Math.Abs(alongUnit.DotProduct(frame.Up))
            : System.Math.Abs(alongUnit.DotProduct(frame.Up)) > System.Math.Abs(alongUnit.DotProduct(frame.Right));

        double StackOf(Point2D point) => turned ? frame.RightOf(point) : frame.UpOf(point);

        var exitStackIsUp = layout.Shape != PipeLeaderShape.TurnedComb;

        double ExitHeight(Point2D point) => exitStackIsUp ? frame.UpOf(point) : frame.RightOf(point);
        double ExitStackOver(Vector2D vector) => exitStackIsUp ? vector.DotProduct(frame.Up) : vector.DotProduct(frame.Right);

        var bundledLeader = leader;
        var sharedRowBoxes = layout.SharedRowBoxes;

        // With a reading note the leader ends at the note's centre line instead of the tag rows.
        if (readingNote is not null)
        {
            var stackAxis = turned ? frame.Right : frame.Up;
            var noteCentre = turned
                ? (readingNote.Box.RightMinMm + readingNote.Box.RightMaxMm) / 2
                : (readingNote.Box.UpMinMm + readingNote.Box.UpMaxMm) / 2;
            var tagAlong = turned ? frame.UpOf(leader.TagNearEdgePoint) : frame.RightOf(leader.TagNearEdgePoint);
            var noteNearEdge = turned ? frame.ToPlan(noteCentre, tagAlong) : frame.ToPlan(tagAlong, noteCentre);
            var noteAttach = leader.AttachPoint;
            var noteElbow = leader.ElbowPoint;
            if (noteElbow is { } legElbow && !runAlongStack)
            {
                var legDirection = (legElbow - leader.AttachPoint).Normalize();
                noteElbow = leader.AttachPoint
                    + legDirection * ((noteCentre - StackOf(leader.AttachPoint)) / legDirection.DotProduct(stackAxis));
            }
            else
            {
                var noteShift = alongUnit * ((noteCentre - StackOf(noteElbow ?? noteAttach)) / alongUnit.DotProduct(stackAxis));
                noteAttach += noteShift;
                noteElbow = noteElbow is { } movedElbow ? movedElbow + noteShift : null;
            }

            // The join point is cleared because the leader now ends at the note anchor instead of
            // a tag.
            readingNote = readingNote with { AnchorMm = noteNearEdge };
            bundledLeader = leader with
            {
                AttachPoint = noteAttach,
                ElbowPoint = noteElbow,
                TagNearEdgePoint = noteNearEdge,
                TagJoinPoint = null,
            };
        }

        // The leader starts on the oval's edge, on the block side of the members.
        var attachPoint = bundledLeader.AttachPoint;
        // The foot sits on the oval's edge: the attachment moved across by the oval radius toward
        // the block side.
        var blockSideSign = layout.Side.BlockSide == PipeLeaderBlockSide.PositiveSideways ? 1.0 : -1.0;
        var footAlongOffset = block.AcrossDirection.Normalize() * (blockSideSign * block.AcrossRadiusMm);
        var footFromAnchor = attachPoint + footAlongOffset;

        // A leader without an elbow slides along the run until its foot is level, on the stack
        // axis, with the leader's drawn end.
        if (bundledLeader.ElbowPoint is null)
        {
            var exitReach = ExitStackOver(alongUnit);
            if (System.Math.Abs(exitReach) > SquareBendToleranceRate)
            {
                var slide = alongUnit * ((ExitHeight(bundledLeader.DrawnEndPoint) - ExitHeight(footFromAnchor)) / exitReach);
                attachPoint += slide;
                footFromAnchor += slide;
            }
        }

        // A two-dimensional cross product finds how far to slide along the run so the foot falls
        // on the existing leg line through the elbow; the elbow itself stays.
        if (bundledLeader.ElbowPoint is { } alongElbow && runAlongStack)
        {
            var legDirection = (alongElbow - attachPoint).Normalize();
            var footToElbow = alongElbow - footFromAnchor;
            var cross = alongUnit.X * legDirection.Y - alongUnit.Y * legDirection.X;
            var slide = alongUnit * ((footToElbow.X * legDirection.Y - footToElbow.Y * legDirection.X) / cross);
            attachPoint += slide;
            footFromAnchor += slide;
            bundledLeader = bundledLeader with { AttachPoint = footFromAnchor };
        }
        else if (bundledLeader.ElbowPoint is { } elbowPoint)
        {
            var legDirection = (elbowPoint - attachPoint).Normalize();
            var legReach = ExitStackOver(legDirection);
            bundledLeader = System.Math.Abs(legReach) > SquareBendToleranceRate
                ? bundledLeader with
                {
                    AttachPoint = footFromAnchor,
                    ElbowPoint = footFromAnchor + legDirection * ((ExitHeight(bundledLeader.DrawnEndPoint) - ExitHeight(footFromAnchor)) / legReach),
                }
                : bundledLeader with { AttachPoint = footFromAnchor };
        }
        else
            bundledLeader = bundledLeader with { AttachPoint = footFromAnchor };

        // Keep at least the minimum tail after the elbow by moving the tag block along the tail.
        if (bundledLeader.ElbowPoint is { } tailElbow && bundleRun is { } tailRun)
        {
            // Example: a minimum tail of 40 against a tail of 25 leaves 15 missing. The tag block,
            // its join, the shared rows and the note all move 15 mm along the tail.
            var tailLength = (bundledLeader.DrawnEndPoint - tailElbow).DotProduct(tailRun);
            var missingTail = System.Math.Max(0, settings.MinTailLengthMm - tailLength);
            if (missingTail > 0)
            {
                var bundleShift = tailRun * missingTail;
                bundledLeader = bundledLeader with
                {
                    TagNearEdgePoint = bundledLeader.TagNearEdgePoint + bundleShift,
                    TagJoinPoint = bundledLeader.TagJoinPoint is { } tagJoin ? tagJoin + bundleShift : null,
                    TagBox = Translate(bundledLeader.TagBox, bundleShift, frame),
                    StackedTagBoxes = bundledLeader.StackedTagBoxes.Select(box => Translate(box, bundleShift, frame)).ToArray(),
                };
                sharedRowBoxes = sharedRowBoxes.Select(row => row with { Box = Translate(row.Box, bundleShift, frame) }).ToArray();
                if (readingNote is not null)
                    readingNote = readingNote with
                    {
                        Box = Translate(readingNote.Box, bundleShift, frame),
                        AnchorMm = readingNote.AnchorMm is { } noteAnchor ? noteAnchor + bundleShift : null,
                    };
            }
        }

        // The tag block box covers the tags, the note and the shared rows. The total box also
        // takes in the foot, the near edge and any elbow.
        var boxes = new List<PipeLeaderBox>() { bundledLeader.StackedTagBoxes.Count > 0 ? Union(bundledLeader.StackedTagBoxes) : bundledLeader.TagBox };
        if (readingNote is not null) boxes.Add(readingNote.Box);
        foreach (var row in sharedRowBoxes) boxes.Add(row.Box);
        var tagBlockBox = Union(boxes);

        var extentBoxes = new List<PipeLeaderBox>() { tagBlockBox, PointBox(frame, bundledLeader.AttachPoint), PointBox(frame, bundledLeader.TagNearEdgePoint) };
        if (bundledLeader.ElbowPoint is { } arrowElbow) extentBoxes.Add(PointBox(frame, arrowElbow));
        // The oval is centred on the slid attachment point, not on the foot.
        return layout with
        {
            Leaders = new[] { bundledLeader },
            TagBlockBox = tagBlockBox,
            TotalBox = Union(extentBoxes),
            SharedRowBoxes = sharedRowBoxes,
            Oval = new PipeLeaderOval(attachPoint, block.AcrossDirection, block.AcrossRadiusMm, block.AlongRadiusMm),
            ReadingNote = readingNote,
        };
    }

    /// <summary>
    /// Finds the first pair of leaders whose drawn segments properly cross, or null when none do.
    /// </summary>
    private static (PipeLeader First, PipeLeader Second)? FirstCrossing(IReadOnlyList<PipeLeader> leaders)
    {
        // Each pair is tested once, with j after i. The cost grows with the square of the leader
        // count.
        for (var i = 0; i < leaders.Count; i++)
        {
            for (var j = i + 1; j < leaders.Count; j++)
            {
                // Each leader's drawn path: corner-and-tail when it has an elbow, a single
                // straight segment otherwise.
                var first = SegmentsOf(leaders[i]);
                var second = SegmentsOf(leaders[j]);
                var crosses = first.Any(f => second.Any(s =>
                    SegmentsCross(f.A, f.B, s.A, s.B)));
                if (crosses) return (leaders[i], leaders[j]);
            }
        }

        return null;
    }

    private static (Point2D A, Point2D B)[] SegmentsOf(PipeLeader leader) =>
        leader.ElbowPoint is { } elbow
            ? new[] { (leader.AttachPoint, elbow), (elbow, leader.DrawnEndPoint) }
            : new[] { (leader.AttachPoint, leader.DrawnEndPoint) };

    /// <summary>
    /// Only a proper crossing counts, because both tests need strictly opposite signs. Example:
    /// (0,0)-(2,2) crosses (0,2)-(2,0), but segments that only touch or are collinear do not count.
    /// </summary>
    internal static bool SegmentsCross(Point2D a1, Point2D a2, Point2D b1, Point2D b2)
    {
        var d1 = SideOf(b1, b2, a1);
        var d2 = SideOf(b1, b2, a2);
        var d3 = SideOf(a1, a2, b1);
        var d4 = SideOf(a1, a2, b2);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0))
            && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// Cross product of from→to with from→point: positive on the left, negative on the right, zero
    /// when collinear.
    /// </summary>
    private static double SideOf(Point2D from, Point2D to, Point2D point) =>
        (to.X - from.X) * (point.Y - from.Y) - (to.Y - from.Y) * (point.X - from.X);

    private static Point2D JoinPointOf(ViewFrame frame, PipeLeaderMember member, PipeLeaderShape shape, Point2D nearEdge)
    {
        var join = JoinOffsetOnScreen(member, shape);
        return nearEdge + frame.Right * join.X + frame.Up * join.Y;
    }

    /// <summary>
    /// A member without a join offset joins at its near edge. A turned shape rotates the offset a
    /// quarter turn to match its swapped axes.
    /// </summary>
    private static Vector2D JoinOffsetOnScreen(PipeLeaderMember member, PipeLeaderShape shape)
    {
        if (member.LeaderJoinOffsetMm is not { } join) return new Vector2D(0, 0);
        return shape == PipeLeaderShape.TurnedComb ? join.Rotate90CCW() : join;
    }

    /// <summary>
    /// Multiplies local values by the signs again, which gives plan coordinates. The run directions
    /// are used as given, not normalised.
    /// </summary>
    private static Point2D ToPlan(PipeLeaderRequest request, double alongSign, double sidewaysSign, double localAlongMm, double localSidewaysMm)
        => request.OriginMm
            + request.AlongDirection * (localAlongMm * alongSign)
            + request.SidewaysDirection * (localSidewaysMm * sidewaysSign);

    /// <summary>
    /// Symmetric clamp into [-limit, limit]: Clamp(400, 275) is 275 and Clamp(-400, 275) is -275.
    /// </summary>
    private static double Clamp(double value, double limit)
        => System.Math.Max(-limit, System.Math.Min(limit, value));

    private static PipeLeaderLayout Succeeded(
        PipeLeaderSide side,
        PipeLeaderShape shape,
        ViewFrame frame,
        double legSpacingUsedMm,
        IReadOnlyList<PipeLeader> leaders,
        double maxAlongShiftMm,
        PipeLeaderOffsets offsets,
        IReadOnlyList<PipeLeaderSharedRowBox>? sharedRowBoxes = null)
    {
        // The tag block box unions the leader tag boxes with the shared rows. The total box also
        // takes in each attachment and elbow point.
        var boxes = leaders.Select(leader => leader.TagBox).ToList();
        foreach (var row in sharedRowBoxes ?? Array.Empty<PipeLeaderSharedRowBox>()) boxes.Add(row.Box);
        var tagBlockBox = Union(boxes);
        var totalBox = Union(leaders.SelectMany(leader => new[] { leader.TagBox, PointBox(frame, leader.AttachPoint), PointBox(frame, leader.ElbowPoint ?? leader.AttachPoint) }).Append(tagBlockBox));
        return new PipeLeaderLayout(
            Succeeded: true,
            FailureReason: null,
            Side: side,
            Shape: shape,
            LegSpacingUsedMm: legSpacingUsedMm,
            Leaders: leaders,
            TagBlockBox: tagBlockBox,
            TotalBox: totalBox,
            ViewRightDirection: frame.Right,
            OriginMm: frame.OriginMm)
        {
            MaxAlongShiftMm = maxAlongShiftMm,
            Offsets = offsets,
            SharedRowBoxes = sharedRowBoxes ?? Array.Empty<PipeLeaderSharedRowBox>(),
        };
    }

    /// <summary>
    /// A zero-size box at a point, used to stretch a union over that point.
    /// </summary>
    private static PipeLeaderBox PointBox(ViewFrame frame, Point2D point)
    {
        var right = frame.RightOf(point);
        var up = frame.UpOf(point);
        return new PipeLeaderBox(right, right, up, up);
    }

    /// <summary>
    /// Projects the plan shift onto the frame axes and moves the box by those amounts.
    /// </summary>
    private static PipeLeaderBox Translate(PipeLeaderBox box, Vector2D shift, ViewFrame frame)
    {
        var right = shift.DotProduct(frame.Right);
        var up = shift.DotProduct(frame.Up);
        return new PipeLeaderBox(
            box.RightMinMm + right,
            box.RightMaxMm + right,
            box.UpMinMm + up,
            box.UpMaxMm + up);
    }

    /// <summary>
    /// Smallest screen box holding every input box. No input gives an inverted box from MaxValue to
    /// MinValue.
    /// </summary>
    private static PipeLeaderBox Union(IEnumerable<PipeLeaderBox> boxes)
    {
        var rightMin = double.MaxValue;
        var rightMax = double.MinValue;
        var upMin = double.MaxValue;
        var upMax = double.MinValue;

        foreach (var box in boxes)
        {
            rightMin = System.Math.Min(rightMin, box.RightMinMm);
            rightMax = System.Math.Max(rightMax, box.RightMaxMm);
            upMin = System.Math.Min(upMin, box.UpMinMm);
            upMax = System.Math.Max(upMax, box.UpMaxMm);
        }

        return new PipeLeaderBox(rightMin, rightMax, upMin, upMax);
    }

    /// <summary>
    /// A failed layout keeps the side, shape and frame for the caller, but has no leaders, no boxes
    /// and a spacing of zero.
    /// </summary>
    private static PipeLeaderLayout Failed(
        PipeLeaderSide side,
        PipeLeaderShape shape,
        ViewFrame frame,
        string reason)
        => new(
            Succeeded: false,
            FailureReason: reason,
            Side: side,
            Shape: shape,
            LegSpacingUsedMm: 0,
            Leaders: Array.Empty<PipeLeader>(),
            TagBlockBox: null,
            TotalBox: null,
            ViewRightDirection: frame.Right,
            OriginMm: frame.OriginMm);
}
