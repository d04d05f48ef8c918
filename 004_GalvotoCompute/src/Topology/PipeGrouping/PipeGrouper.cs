using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
///     Decides, for each extracted pipe, whether it belongs to a bundle of pipes running beside each other
///     or stands on its own, and — for every bundle — in what order its pipes lie across the run and over
///     what stretch each of them runs beside another.
///     Horizontal pipes are bucketed by plan direction and slope and split by their sideways gaps; risers
///     are joined by their plan gap and overlapping height. Every pipe also gets a note saying why it did
///     or did not end up in a stretch.
/// </summary>
public static class PipeGrouper
{
    private const double NearZeroPlanLengthMm = 0.001;

    /// <summary>
    ///     Decomposes <paramref name="pipes"/> into its bundles and writes one note per pipe. Nothing is
    ///     written back to the model.
    /// </summary>
    public static PipeGroupingResult Group(IReadOnlyList<PipeGroupingInput> pipes, PipeGroupingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(pipes);
        ArgumentNullException.ThrowIfNull(settings);

        FlattenToPlan(
            pipes,
            out var horizontalPipes,
            out var riserPipes,
            out var unprojectedPipeIds);

        var groups = new List<PipeGroup>();

        // Why each pipe that ends up in no stretch was left out.
        var diary = new Diary();
        // Pipes with no plan length never reach a bucket, so their reason is written here.
        foreach (var unprojectedPipeId in unprojectedPipeIds)
        {
            diary.NoNeighbour[unprojectedPipeId] =
                "it has no projected direction to group with another pipe";
        }

        // One counter serves both horizontal and riser groups. Group ids are therefore unique
        // across both, start at 1 and follow creation order.
        var nextGroupId = 1;

        // ExplainSlopeSplits must run before the horizontal groups are built, because EmitGroups
        // reads BucketReason when it explains a lone pipe.
        var buckets = BucketByDirectionAndSlope(horizontalPipes, settings);
        ExplainSlopeSplits(buckets, settings, diary);
        foreach (var bucket in buckets)
            BuildHorizontalGroups(bucket, settings, groups, diary, ref nextGroupId);

        BuildRiserGroups(riserPipes, settings, groups, diary, ref nextGroupId);

        // Only riser ids decide a note's kind, so pipes with no plan length are noted as
        // horizontal.
        var riserIds = new HashSet<ElementKey>();
        foreach (var riser in riserPipes)
            riserIds.Add(riser.ElementId);

        return new PipeGroupingResult(groups)
        {
            Notes = WriteNotes(pipes, groups, riserIds, diary),
        };
    }

    /// <summary>
    ///     Exports the horizontal pipes of <paramref name="pipes"/> as the playground's input: one bucket per
    ///     direction and slope, its pipes ordered across the run.
    /// </summary>
    public static PipePlaygroundExport ExportPlayground(
        IReadOnlyList<PipeGroupingInput> pipes,
        PipeGroupingSettings settings,
        string name)
    {
        ArgumentNullException.ThrowIfNull(pipes);
        ArgumentNullException.ThrowIfNull(settings);

        FlattenToPlan(
            pipes,
            out var horizontalPipes,
            out _,
            out _);

        var buckets = BucketByDirectionAndSlope(horizontalPipes, settings);
        var playgroundBuckets = new List<PipePlaygroundBucket>(buckets.Count);

        foreach (var bucket in buckets)
        {
            // This uses the same measuring and ordering as grouping, but no pipes are split here.
            var members = MeasureHorizontalBucket(
                bucket,
                out var alongDirection,
                out _,
                out var origin);
            var order = SortedHorizontalOrder(members);

            var playgroundPipes = new List<PipePlaygroundPipe>(order.Count);
            foreach (var index in order)
            {
                var member = members[index];
                playgroundPipes.Add(new PipePlaygroundPipe(
                    member.ElementId,
                    member.SidewaysPositionMm,
                    member.OuterDiameterMm,
                    member.AlongStartMm,
                    member.AlongEndMm)
                {
                    SystemAbbreviation = member.SystemAbbreviation,
                });
            }

            playgroundBuckets.Add(new PipePlaygroundBucket(
                UndirectedDegrees(alongDirection),
                AverageSlope(bucket),
                playgroundPipes));
        }

        return new PipePlaygroundExport(name, playgroundBuckets);
    }

    private static List<PipeGroupingNote> WriteNotes(
        IReadOnlyList<PipeGroupingInput> pipes,
        IReadOnlyList<PipeGroup> groups,
        HashSet<ElementKey> riserIds,
        Diary diary)
    {
        var inSome = new HashSet<ElementKey>();
        foreach (var group in groups)
            foreach (var stretch in group.Stretches)
                foreach (var member in stretch.Members)
                    inSome.Add(member.ElementId);

        // One note per pipe, in input order. A pipe in a stretch needs no reason; otherwise the
        // no-neighbour reason is tried before the dropped-span one.
        var notes = new List<PipeGroupingNote>(pipes.Count);
        foreach (var pipe in pipes)
        {
            var kind = riserIds.Contains(pipe.ElementId) ? PipeGroupKind.Riser : PipeGroupKind.Horizontal;
            if (inSome.Contains(pipe.ElementId))
            {
                notes.Add(new PipeGroupingNote(
                    pipe.ElementId,
                    PipeGroupingOutcome.InAStretch,
                    kind,
                    string.Empty));
                continue;
            }

            if (diary.NoNeighbour.TryGetValue(pipe.ElementId, out var missedReason))
            {
                notes.Add(new PipeGroupingNote(
                    pipe.ElementId,
                    PipeGroupingOutcome.NoNeighbour,
                    kind,
                    missedReason));
                continue;
            }

            // Every pipe outside a stretch that has no NoNeighbour entry is a member of a group of
            // two or more. CutIntoStretches records a dropped span for each such pipe, either
            // because its ends snapped together or because a stretch it covered had no other
            // member. The indexer throws KeyNotFoundException for a pipe with neither entry.
            var (_, failedReason) = diary.DroppedSpan[pipe.ElementId];
            notes.Add(new PipeGroupingNote(
                pipe.ElementId,
                PipeGroupingOutcome.NoSurvivingStretch,
                kind,
                failedReason));
        }

        return notes;
    }

    /// <summary>
    ///     Explains why the pipe at <paramref name="loneIndex"/> (<paramref name="measured"/> holds the pipes
    ///     in the position they were measured in) survived no stretch, in terms of the same measurement the
    ///     filter decided it by.
    /// </summary>
    private static string ExplainNoNeighbour(
        int loneIndex,
        IReadOnlyList<PipeGroupMember> measured,
        PipeGroupingSettings settings,
        PipeGroupKind kind,
        Diary diary)
    {
        // With fewer than two pipes, NearestIndex would find no neighbour and return −1, so this
        // case is answered first.
        if (measured.Count < 2)
        {
            return kind == PipeGroupKind.Riser
                ? "it is the only riser in the selection"
                : "no other selected pipe runs in the same direction";
        }

        if (kind == PipeGroupKind.Riser)
            return ExplainRiserNoNeighbour(loneIndex, measured, settings);

        var lone = measured[loneIndex];
        if (diary.StationSplits.TryGetValue(lone.ElementId, out var split))
            return ExplainHorizontalNoNeighbour(lone, split, settings);

        // A pipe never split off in any window never shared a window with another pipe of its
        // bucket. The reason therefore lies along the run, not sideways.
        var nearest = measured[NearestIndex(loneIndex, measured, kind)];
        return ExplainAlongMiss(lone, nearest, ClearGapMm(lone, nearest, kind));
    }

    /// <summary>
    ///     A lone riser is either farther from its nearest riser than the allowance, or close enough but
    ///     at another height.
    /// </summary>
    private static string ExplainRiserNoNeighbour(
        int loneIndex,
        IReadOnlyList<PipeGroupMember> measured,
        PipeGroupingSettings settings)
    {
        var lone = measured[loneIndex];
        var nearestIndex = NearestIndex(loneIndex, measured, PipeGroupKind.Riser);
        var nearest = measured[nearestIndex];
        var gap = ClearGapMm(lone, nearest, PipeGroupKind.Riser);
        var allowed = BundleAllowedGapMm(lone, nearest, settings);

        // Within the allowance, a lone riser can only have missed by height, because a close riser
        // with an overlapping height range would have been joined. ExplainAlongMiss states that
        // height gap.
        if (gap > allowed)
            return $"nearest is {nearest.ElementId}, {gap:0} mm clear of it, " +
                   $"over the {allowed:0} mm allowance";

        return ExplainAlongMiss(lone, nearest, gap);
    }

    /// <summary>
    ///     The lone pipe was split off its neighbours at a station; explains the gap it was split at.
    /// </summary>
    private static string ExplainHorizontalNoNeighbour(
        PipeGroupMember lone,
        StationSplit split,
        PipeGroupingSettings settings)
    {
        var nearest = split.Neighbour;
        var gaps = split.Gaps;
        var gapIndex = split.GapIndex;
        var gap = gaps[gapIndex];

        var atStation = $"at station {split.StartMm:0}–{split.EndMm:0} mm, ";

        var allowed = BundleAllowedGapMm(lone, nearest, settings);
        // The reason follows the same tests as IsAnomalousGap, in the same order: the absolute
        // allowance, then the local median.
        if (gap > allowed)
            return atStation +
                   $"nearest is {nearest.ElementId}, {gap:0} mm clear of it, " +
                   $"over the {allowed:0} mm allowance ({settings.SidewaysGapDiameterFactor:0.#}× the bigger outer diameter)";

        var neighbours = LocalGapNeighbours(gaps, gapIndex, settings.LocalGapWindowSize);
        if (neighbours.Count == 0)
            return atStation +
                   $"nearest is {nearest.ElementId}, {gap:0} mm clear of it, " +
                   $"under the {allowed:0} mm allowance ({settings.SidewaysGapDiameterFactor:0.#}× the bigger outer diameter)";

        var median = Median(neighbours);
        var ratio = median <= 0 ? double.PositiveInfinity : gap / median;
        return atStation +
               $"nearest is {nearest.ElementId}, {gap:0} mm clear of it, " +
               $"{ratio:0.#}× the local median of {median:0} mm";
    }

    /// <summary>
    ///     The pipe and its neighbour are close sideways but stop and start somewhere else along the run.
    /// </summary>
    private static string ExplainAlongMiss(PipeGroupMember lone, PipeGroupMember nearest, double clearGap)
    {
        // The positive difference is the distance between the two ranges when they are apart.
        // Example: lone 0–1000 mm and nearest 1500–3000 mm give max(−3000, 500) = 500 mm. The
        // result is negative when the ranges overlap.
        var alongGap = Math.Max(
            lone.AlongStartMm - nearest.AlongEndMm,
            nearest.AlongStartMm - lone.AlongEndMm);

        // A negative clear gap means the two pipes overlap sideways, so they lie in line with each other.
        return clearGap < 0
            ? $"it runs in line with {nearest.ElementId}, end to end, {alongGap:0} mm apart " +
              "along the run — the same pipe split in two, not a bundle"
            : $"{nearest.ElementId} is close enough sideways at {clearGap:0} mm clear, but they " +
              $"stop and start {alongGap:0} mm apart along the run, so they never run alongside " +
              "each other";
    }

    private static int NearestIndex(int loneIndex, IReadOnlyList<PipeGroupMember> measured, PipeGroupKind kind)
    {
        var lone = measured[loneIndex];
        var nearestIndex = -1;
        var nearestGap = double.MaxValue;

        // Only a strictly smaller gap replaces the one held, so ties keep the first pipe in list
        // order. With no other pipe in the list, −1 is returned.
        for (var index = 0; index < measured.Count; index++)
        {
            if (index == loneIndex) continue;
            var gap = ClearGapMm(lone, measured[index], kind);
            if (gap >= nearestGap) continue;

            nearestGap = gap;
            nearestIndex = index;
        }

        return nearestIndex;
    }

    /// <summary>
    ///     The position in the sorted order of the lone pipe's nearer neighbour, judged by the gaps on
    ///     either side of it.
    /// </summary>
    private static int NearestConsecutiveOrder(int loneOrder, IReadOnlyList<double> gaps)
    {
        // Gap i lies between sorted positions i and i + 1, so a pipe at position p has its left
        // gap at p − 1 and its right gap at p. Equal gaps pick the left neighbour.
        var hasRightGap = loneOrder < gaps.Count;
        var hasLeftGap = loneOrder > 0;

        if (hasLeftGap && hasRightGap)
            return gaps[loneOrder - 1] <= gaps[loneOrder] ? loneOrder - 1 : loneOrder + 1;

        return hasLeftGap ? loneOrder - 1 : loneOrder + 1;
    }

    /// <summary>
    ///     Drops the z-axis and splits the pipes into horizontal pipes, risers, and pipes with no length in
    ///     plan.
    /// </summary>
    private static void FlattenToPlan(
        IReadOnlyList<PipeGroupingInput> pipes,
        out List<PreparedPipe> horizontalPipes,
        out List<PipeGroupingInput> riserPipes,
        out List<ElementKey> unprojectedPipeIds)
    {
        horizontalPipes = [];
        riserPipes = [];
        unprojectedPipeIds = [];

        foreach (var pipe in pipes)
        {
            var planStart = ToPlan(pipe.StartPoint);
            var planEnd = ToPlan(pipe.EndPoint);
            var span = planEnd - planStart;

            // Through-view continuations are tested before plan length, so a riser with no plan
            // length goes to the risers and is not reported as unprojected.
            if (pipe.IsThroughViewContinuation)
            {
                riserPipes.Add(pipe);
                continue;
            }

            // A span this short has no usable plan direction, and Normalize below would divide by
            // nearly zero.
            if (span.Length < NearZeroPlanLengthMm)
            {
                unprojectedPipeIds.Add(pipe.ElementId);
                continue;
            }

            horizontalPipes.Add(
                new PreparedPipe(
                    pipe,
                    planStart,
                    planEnd,
                    span.Normalize(),
                    pipe.IsSloped ? SlopeMmPerM(pipe, span) : 0));
        }
    }

    private static Point2D ToPlan(Point3D point)
    {
        return new Point2D(point.X, point.Y);
    }

    /// <summary>
    ///     Rise per metre of the pipe, measured in a fixed plan direction (towards positive X, or positive Y
    ///     when the run is parallel to the Y axis), so that the order the end points are stored in does not
    ///     change the sign.
    /// </summary>
    private static double SlopeMmPerM(PipeGroupingInput pipe, Vector2D planRun)
    {
        const double equalityEpsilon = 1e-9;

        // The epsilon stops a run along the Y axis, whose X is only rounding noise, from taking
        // its sign from that noise. Such a run is judged by Y instead.
        var storedBackward = planRun.X < -equalityEpsilon ||
                             (Math.Abs(planRun.X) <= equalityEpsilon && planRun.Y < 0);
        var delta = pipe.EndPoint.Z - pipe.StartPoint.Z;

        // Example: a pipe stored from (1000, 0, 0) to (0, 0, 10) runs towards negative X. Its 10
        // mm rise is counted as −10 mm, giving −10 mm/m over its 1000 mm plan run.
        if (storedBackward)
            delta = -delta;
        return delta / planRun.Length * 1000.0;
    }

    private static List<List<PreparedPipe>> BucketByDirectionAndSlope(
        IReadOnlyList<PreparedPipe> pipes,
        PipeGroupingSettings settings)
    {
        var buckets = new List<List<PreparedPipe>>();
        var bucketDoubledAngleDirections = new List<Vector2D>();
        var bucketSlopeTotals = new List<double>();

        foreach (var pipe in pipes)
        {
            var matchIndex = -1;

            for (var bucketIndex = 0; bucketIndex < buckets.Count; bucketIndex++)
            {
                // The bucket direction is recomputed from its running doubled-angle sum, so it
                // drifts as pipes join. A pipe joins the first bucket in creation order that
                // matches, so the buckets depend on input order.
                var bucketDirection = HalveAngle(bucketDoubledAngleDirections[bucketIndex]);
                var angleDegrees = AngleBetweenLinesDegrees(pipe.PlanDirection, bucketDirection);
                if (angleDegrees > settings.DirectionToleranceDegrees) continue;

                // The bucket slope is the running mean of its members' slopes. Dividing mm/m by
                // 1000 compares them as rise per unit run.
                var bucketAverageSlopeMmPerM = bucketSlopeTotals[bucketIndex] / buckets[bucketIndex].Count;
                if (!SlopeTolerance.AreSame(
                        pipe.SlopeMmPerM / 1000.0,
                        bucketAverageSlopeMmPerM / 1000.0,
                        settings.SameSlopeDegrees)) continue;

                matchIndex = bucketIndex;
                break;
            }

            if (matchIndex < 0)
            {
                buckets.Add([pipe]);
                bucketDoubledAngleDirections.Add(DoubleAngle(pipe.PlanDirection));
                bucketSlopeTotals.Add(pipe.SlopeMmPerM);

                continue;
            }

            buckets[matchIndex].Add(pipe);
            bucketDoubledAngleDirections[matchIndex] += DoubleAngle(pipe.PlanDirection);
            bucketSlopeTotals[matchIndex] += pipe.SlopeMmPerM;
        }

        return buckets;
    }

    /// <summary>
    ///     Explains a slope split after the buckets are built: a pipe alone in its bucket whose direction
    ///     matches another bucket was kept apart only by its slope.
    /// </summary>
    private static void ExplainSlopeSplits(
        IReadOnlyList<List<PreparedPipe>> buckets,
        PipeGroupingSettings settings,
        Diary diary)
    {
        foreach (var bucket in buckets)
        {
            // Only a pipe alone in its bucket can have been kept apart by slope alone. A pipe
            // sharing a bucket matched at least one other.
            if (bucket.Count != 1) continue;

            var pipe = bucket[0];
            foreach (var other in buckets)
            {
                if (other == bucket) continue;

                // Directions here come from the final buckets and may differ from the drifting
                // ones the pipe was compared with while bucketing.
                var otherDirection = HalveAngle(SumDoubledAngles(other));
                if (AngleBetweenLinesDegrees(pipe.PlanDirection, otherDirection) >
                    settings.DirectionToleranceDegrees) continue;

                var otherAverageSlopeMmPerM = AverageSlope(other);
                if (SlopeTolerance.AreSame(
                        pipe.SlopeMmPerM / 1000.0,
                        otherAverageSlopeMmPerM / 1000.0,
                        settings.SameSlopeDegrees)) continue;

                // The first bucket with a matching direction and a differing slope supplies the
                // reason.
                diary.BucketReason[pipe.Source.ElementId] =
                    $"it falls {pipe.SlopeMmPerM:0.##} mm/m while the bucket containing " +
                    $"{other[0].Source.ElementId} averages {otherAverageSlopeMmPerM:0.##} mm/m, " +
                    "so the pipes differ in fall across their run";
                break;
            }
        }
    }

    /// <summary>
    /// Doubling the angle maps a line's two opposite directions onto one vector. For example, 10°
    /// and 190° both become 20°, so pipes drawn either way round add up instead of cancelling.
    /// </summary>
    private static Vector2D DoubleAngle(Vector2D direction)
    {
        var angle = Math.Atan2(direction.Y, direction.X);
        return new Vector2D(Math.Cos(2 * angle), Math.Sin(2 * angle));
    }

    /// <summary>
    /// Halving the angle of the summed doubled vectors gives the mean line direction. Pipes at 1°
    /// and 179° double to 2° and 358°, which sum to about 0° and halve to 0°, not the 90° a plain
    /// average would give. Atan2 of a zero sum gives 0, the X axis.
    /// </summary>
    private static Vector2D HalveAngle(Vector2D doubledAngleSum)
    {
        var angle = Math.Atan2(doubledAngleSum.Y, doubledAngleSum.X) / 2;
        return new Vector2D(Math.Cos(angle), Math.Sin(angle));
    }

    /// <summary>
    ///     Angle, in degrees, between two lines each given as one of their own unit directions —
    ///     which way either one points does not matter, so the range is 0–90 rather than the directed 0–180.
    /// </summary>
    private static double AngleBetweenLinesDegrees(Vector2D a, Vector2D b)
    {
        // The absolute value ignores which way each line points. The clamp stops rounding from
        // pushing the dot product past 1, where Acos returns NaN.
        var dot = Math.Abs(a.DotProduct(b));
        if (dot > 1) dot = 1;
        return Math.Acos(dot) * 180 / Math.PI;
    }

    private static void BuildHorizontalGroups(
        IReadOnlyList<PreparedPipe> bucket,
        PipeGroupingSettings settings,
        List<PipeGroup> groups,
        Diary diary,
        ref int nextGroupId)
    {
        var measured = MeasureHorizontalBucket(bucket, out var alongDirection, out var sidewaysDirection, out var origin);
        EmitGroups(
            SplitByAlongStations(measured, settings, diary),
            measured,
            settings,
            PipeGroupKind.Horizontal,
            alongDirection,
            sidewaysDirection,
            origin,
            SortHorizontally,
            groups,
            diary,
            ref nextGroupId);
    }

    /// <summary>
    ///     Measures every pipe of a bucket relative to the first pipe's plan start, along and across the
    ///     bucket's own average direction.
    /// </summary>
    private static List<PipeGroupMember> MeasureHorizontalBucket(
        IReadOnlyList<PreparedPipe> bucket,
        out Vector2D alongDirection,
        out Vector2D sidewaysDirection,
        out Point2D origin)
    {
        // Every bucket holds at least one pipe, so bucket[0] exists; its plan start is the origin.
        alongDirection = HalveAngle(SumDoubledAngles(bucket));
        sidewaysDirection = alongDirection.Rotate90CCW();
        origin = bucket[0].PlanStart;

        var measured = new List<PipeGroupMember>(bucket.Count);
        foreach (var pipe in bucket)
        {
            var relativeToOriginStart = pipe.PlanStart - origin;
            var relativeToOriginEnd = pipe.PlanEnd - origin;
            var alongStartMm = relativeToOriginStart.DotProduct(alongDirection);
            var alongEndMm = relativeToOriginEnd.DotProduct(alongDirection);

            // The sideways position is the midpoint's offset across the mean direction. The along
            // range is ordered low to high, so the way a pipe is stored does not matter.
            measured.Add(
                new PipeGroupMember(
                    pipe.Source.ElementId,
                    pipe.Source.DiameterMm,
                    pipe.Source.SystemAbbreviation,
                    pipe.Source.CenterElevationMm,
                    (pipe.PlanMidpoint - origin).DotProduct(sidewaysDirection),
                    pipe.PlanMidpoint,
                    Math.Min(alongStartMm, alongEndMm),
                    Math.Max(alongStartMm, alongEndMm))
                {
                    InsulationThicknessMm = pipe.Source.InsulationThicknessMm,
                });
        }

        return measured;
    }

    private static Vector2D SumDoubledAngles(IReadOnlyList<PreparedPipe> bucket)
    {
        var sum = new Vector2D(0, 0);
        foreach (var pipe in bucket)
            sum += DoubleAngle(pipe.PlanDirection);

        return sum;
    }

    private static double AverageSlope(IReadOnlyList<PreparedPipe> bucket)
    {
        var total = 0.0;
        foreach (var pipe in bucket)
            total += pipe.SlopeMmPerM;
        return total / bucket.Count;
    }

    private static double UndirectedDegrees(Vector2D direction)
    {
        // Example: −30° from Atan2 becomes 150°, so both directions of one line report the same
        // value in [0, 180).
        var degrees = Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        if (degrees < 0) degrees += 180;
        if (degrees >= 180) degrees -= 180;

        return degrees;
    }

    /// <summary>
    ///     Cuts one bucket of the same direction and slope into bundles: between every two adjacent
    ///     stations the pipes present there are split at anomalous sideways gaps, and pipes that stay
    ///     together in any window are joined.
    /// </summary>
    private static List<List<int>> SplitByAlongStations(
        IReadOnlyList<PipeGroupMember> measured,
        PipeGroupingSettings settings,
        Diary diary)
    {
        if (measured.Count == 0)
            return [];

        if (measured.Count == 1)
            return [[0]];

        var allMarks = new List<double>(measured.Count * 2);
        foreach (var member in measured)
        {
            allMarks.Add(member.AlongStartMm);
            allMarks.Add(member.AlongEndMm);
        }

        // Snapping merges ends within the tolerance into one station, so near-equal ends do not
        // produce sliver windows.
        var stations = SnapMarks(allMarks, settings.MarkSnapToleranceMm);

        // Union-find over the pipes of the bucket.
        var parent = new int[measured.Count];
        for (var index = 0; index < parent.Length; index++)
            parent[index] = index;

        // Pipes that stay in one cluster in any window are joined, and joins are transitive. If A
        // and B share a cluster in one window and B and C in another, all three form one bundle.
        for (var stationIndex = 0; stationIndex + 1 < stations.Count; stationIndex++)
        {
            var windowStart = stations[stationIndex];
            var windowEnd = stations[stationIndex + 1];

            var present = new List<int>();
            var presentMembers = new List<PipeGroupMember>();
            for (var index = 0; index < measured.Count; index++)
            {
                // The window is open at both ends, so a pipe that only touches a station is not
                // present in the window beyond it.
                if (measured[index].AlongStartMm >= windowEnd ||
                    measured[index].AlongEndMm <= windowStart) continue;
                present.Add(index);
                presentMembers.Add(measured[index]);
            }

            // A window with one pipe present can neither split nor join anything.
            if (present.Count < 2) continue;

            var order = SortedHorizontalOrder(presentMembers);
            var gaps = ConsecutiveClearGaps(presentMembers, order);
            foreach (var cluster in SplitByAnomalousGaps(presentMembers, order, gaps, settings))
            {
                if (cluster.Count < 2)
                {
                    // cluster holds indices into presentMembers. IndexOf turns one back into its
                    // position in the sorted order.
                    var loneIndex = order.IndexOf(cluster[0]);
                    var nearest = NearestConsecutiveOrder(loneIndex, gaps);
                    var elementId = presentMembers[cluster[0]].ElementId;

                    // Keep the longest window the pipe was left alone in.
                    if (!diary.StationSplits.TryGetValue(elementId, out var recorded) ||
                        windowEnd - windowStart > recorded.EndMm - recorded.StartMm)
                    {
                        // The gap between the pipe and that neighbour has the smaller of their two
                        // sorted positions as its index.
                        diary.StationSplits[elementId] = new StationSplit(
                            windowStart,
                            windowEnd,
                            presentMembers[order[nearest]],
                            gaps,
                            Math.Min(loneIndex, nearest));
                    }

                    continue;
                }

                var root = present[cluster[0]];
                for (var index = 1; index < cluster.Count; index++)
                    UnionIndex(parent, root, present[cluster[index]]);
            }
        }

        var byRoot = new Dictionary<int, List<int>>();
        for (var index = 0; index < measured.Count; index++)
        {
            var root = FindIndex(parent, index);
            if (!byRoot.TryGetValue(root, out var members))
            {
                members = [];
                byRoot[root] = members;
            }

            members.Add(index);
        }

        // Components are ordered by their lowest pipe index, so bundles come out in input order
        // and the same input gives the same group ids.
        return byRoot.Values
            .OrderBy(static members => members.Min())
            .ToList();
    }

    private static int FindIndex(int[] parent, int i)
    {
        while (parent[i] != i)
        {
            // Path halving: each step points a node at its grandparent, which shortens later
            // searches.
            parent[i] = parent[parent[i]];
            i = parent[i];
        }

        return i;
    }

    private static void UnionIndex(int[] parent, int a, int b)
    {
        var rootA = FindIndex(parent, a);
        var rootB = FindIndex(parent, b);
        if (rootA == rootB) return;

        // There is no union by rank; rootB's tree always hangs under rootA.
        parent[rootB] = rootA;
    }

    /// <summary>
    ///     Cuts the sorted pipes into clusters at every anomalous gap between two consecutive pipes.
    /// </summary>
    private static List<List<int>> SplitByAnomalousGaps(
        IReadOnlyList<PipeGroupMember> measured,
        IReadOnlyList<int> order,
        IReadOnlyList<double> gaps,
        PipeGroupingSettings settings)
    {
        // gaps holds one entry fewer than order, and gap i lies between order[i] and order[i + 1].
        if (order.Count == 1)
            return [[order[0]]];

        var clusters = new List<List<int>>();
        var current = new List<int> { order[0] };

        for (var gapIndex = 0; gapIndex < gaps.Count; gapIndex++)
        {
            if (IsAnomalousGap(
                    gaps,
                    gapIndex,
                    measured[order[gapIndex]],
                    measured[order[gapIndex + 1]],
                    settings))
            {
                clusters.Add(current);
                current = [order[gapIndex + 1]];
                continue;
            }

            current.Add(order[gapIndex + 1]);
        }

        clusters.Add(current);
        return clusters;
    }

    /// <summary>
    ///     A gap is anomalous when it is over the absolute allowance, or when it is both more than the
    ///     minimum delta and more than the ratio threshold above the median of the gaps around it.
    /// </summary>
    private static bool IsAnomalousGap(
        IReadOnlyList<double> gaps,
        int index,
        PipeGroupMember left,
        PipeGroupMember right,
        PipeGroupingSettings settings)
    {
        var gap = gaps[index];
        // Pipes that touch or overlap sideways are never split apart, whatever the other gaps are.
        if (gap <= 0) return false;

        if (gap > BundleAllowedGapMm(left, right, settings)) return true;

        // Example: with a window of 2, gaps of 50, 60, 200 and 55 mm give the 200 mm gap the
        // neighbours 50, 60 and 55, median 55. With a minimum delta of 100 and a ratio of 3, 200 −
        // 55 = 145 exceeds 100 and 200 exceeds 165. The gap splits the pipes even though it may be
        // under the absolute allowance.
        var neighbours = LocalGapNeighbours(gaps, index, settings.LocalGapWindowSize);
        if (neighbours.Count == 0) return false;

        var median = Median(neighbours);
        if (median < 0) median = 0;

        // Both tests must pass. The minimum delta keeps small absolute differences among tightly
        // packed pipes from counting as anomalous by ratio alone.
        if (gap - median <= settings.LocalGapMinDeltaMm) return false;
        if (median == 0) return true;

        return gap > settings.LocalGapRatioThreshold * median;
    }

    /// <summary>
    ///     Indices of the pipes ordered across the run, by their sideways position.
    /// </summary>
    private static List<int> SortedHorizontalOrder(IReadOnlyList<PipeGroupMember> measured)
    {
        var order = new int[measured.Count];
        for (var index = 0; index < order.Length; index++)
            order[index] = index;

        Array.Sort(order, (a, b) => SortHorizontally(measured[a], measured[b]));
        return order.ToList();
    }

    /// <summary>
    ///     Clear sideways gaps between each two consecutive pipes of <paramref name="order"/>.
    /// </summary>
    private static List<double> ConsecutiveClearGaps(
        IReadOnlyList<PipeGroupMember> measured,
        IReadOnlyList<int> order)
    {
        var gaps = new List<double>(order.Count - 1);
        for (var index = 0; index + 1 < order.Count; index++)
            gaps.Add(ClearGapMm(measured[order[index]], measured[order[index + 1]], PipeGroupKind.Horizontal));

        return gaps;
    }

    /// <summary>
    ///     The positive gaps within <paramref name="windowSize" /> places either side of the gap at
    ///     <paramref name="index" />, not counting that gap itself.
    /// </summary>
    private static List<double> LocalGapNeighbours(IReadOnlyList<double> gaps, int index, int windowSize)
    {
        var neighbours = new List<double>();

        var start = Math.Max(0, index - windowSize);
        var end = Math.Min(gaps.Count - 1, index + windowSize);

        for (var otherIndex = start; otherIndex <= end; otherIndex++)
        {
            if (otherIndex == index) continue;
            // Zero and negative gaps come from pipes touching or overlapping. They are left out so
            // they cannot drag the median down.
            if (gaps[otherIndex] <= 0) continue;

            neighbours.Add(gaps[otherIndex]);
        }

        return neighbours;
    }

    private static double Median(IReadOnlyList<double> values)
    {
        var sorted = values.ToArray();
        Array.Sort(sorted);

        var mid = sorted.Length / 2;
        // An even count averages the two middle values. An empty list would index below zero, so
        // callers check for no neighbours first.
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>
    ///     Clear gap between the two pipes' outer surfaces: across the run for horizontal pipes, in plan for
    ///     risers.
    /// </summary>
    private static double ClearGapMm(PipeGroupMember a, PipeGroupMember b, PipeGroupKind kind)
    {
        var centreDistance = kind == PipeGroupKind.Riser
            ? (a.PlanPositionMm - b.PlanPositionMm).Length
            : Math.Abs(a.SidewaysPositionMm - b.SidewaysPositionMm);

        // The result is negative when the outer surfaces overlap. For risers the distance is taken
        // in plan between their stored plan positions.
        return centreDistance - a.OuterRadiusMm - b.OuterRadiusMm;
    }

    private static double BundleAllowedGapMm(
        PipeGroupMember a,
        PipeGroupMember b,
        PipeGroupingSettings settings)
    {
        // Example: with a factor of 1.5, a 100 mm pipe and a 50 mm pipe may be up to 150 mm clear
        // of each other.
        return settings.SidewaysGapDiameterFactor * Math.Max(a.OuterDiameterMm, b.OuterDiameterMm);
    }

    private static bool RangesOverlap(double aStart, double aEnd, double bStart, double bEnd)
    {
        // The comparisons are strict, so ranges that only meet end to end do not overlap.
        return aStart < bEnd && bStart < aEnd;
    }

    private static void BuildRiserGroups(
        IReadOnlyList<PipeGroupingInput> risers,
        PipeGroupingSettings settings,
        List<PipeGroup> groups,
        Diary diary,
        ref int nextGroupId)
    {
        if (risers.Count == 0) return;

        var measured = new List<PipeGroupMember>(risers.Count);
        foreach (var riser in risers)
        {
            // A riser's plan position comes from its start point only, and its along range is its
            // height range.
            var startPlan = ToPlan(riser.StartPoint);
            measured.Add(
                new PipeGroupMember(
                    riser.ElementId,
                    riser.DiameterMm,
                    riser.SystemAbbreviation,
                    riser.CenterElevationMm,
                    0,
                    startPlan,
                    Math.Min(riser.StartPoint.Z, riser.EndPoint.Z),
                    Math.Max(riser.StartPoint.Z, riser.EndPoint.Z))
                {
                    InsulationThicknessMm = riser.InsulationThicknessMm,
                });
        }

        // Risers are joined by their plan gap and by overlapping in height, not by direction or slope.
        var parent = new int[measured.Count];
        for (var index = 0; index < parent.Length; index++)
            parent[index] = index;

        // Every pair is compared and the union is transitive. A chain of risers, each close to the
        // next, forms one group even when the chain's ends are far apart.
        for (var a = 0; a < measured.Count; a++)
        {
            for (var b = a + 1; b < measured.Count; b++)
            {
                if (!AreNeighbouringRisers(measured[a], measured[b], settings)) continue;

                UnionIndex(parent, a, b);
            }
        }

        var byRoot = new Dictionary<int, List<int>>();
        for (var index = 0; index < measured.Count; index++)
        {
            var root = FindIndex(parent, index);
            if (!byRoot.TryGetValue(root, out var members))
            {
                members = [];
                byRoot[root] = members;
            }

            members.Add(index);
        }

        foreach (var cluster in byRoot.Values.OrderBy(static members => members.Min()).ToList())
        {
            // A riser group's origin is its members' mean plan position. Risers have no run
            // direction, so both direction vectors are zero.
            var center = new Point2D(
                cluster.Average(index => measured[index].PlanPositionMm.X),
                cluster.Average(index => measured[index].PlanPositionMm.Y));

            EmitGroups(
                [cluster],
                measured,
                settings,
                PipeGroupKind.Riser,
                alongDirection: new Vector2D(0, 0),
                sidewaysDirection: new Vector2D(0, 0),
                origin: center,
                SortByPlanPosition,
                groups,
                diary,
                ref nextGroupId);
        }
    }

    private static bool AreNeighbouringRisers(
        PipeGroupMember a,
        PipeGroupMember b,
        PipeGroupingSettings settings)
    {
        return ClearGapMm(a, b, PipeGroupKind.Riser) <= BundleAllowedGapMm(a, b, settings) &&
               RangesOverlap(a.AlongStartMm, a.AlongEndMm, b.AlongStartMm, b.AlongEndMm);
    }

    /// <summary>
    ///     Writes every component of two or more pipes as a group; a component of one is not a group and
    ///     only gets its reason in the diary.
    /// </summary>
    private static void EmitGroups(
        IReadOnlyList<List<int>> components,
        IReadOnlyList<PipeGroupMember> measured,
        PipeGroupingSettings settings,
        PipeGroupKind kind,
        Vector2D alongDirection,
        Vector2D sidewaysDirection,
        Point2D origin,
        Comparison<PipeGroupMember> sortOrder,
        List<PipeGroup> groups,
        Diary diary,
        ref int nextGroupId)
    {
        foreach (var component in components)
        {
            // A one-pipe component is not a group. Its reason goes to NoNeighbour, which
            // WriteNotes reads before any dropped span.
            if (component.Count < 2)
            {
                // A pipe kept apart by its slope reports that reason first.
                diary.NoNeighbour[measured[component[0]].ElementId] =
                    diary.BucketReason.TryGetValue(measured[component[0]].ElementId, out var bucketReason)
                        ? bucketReason
                        : ExplainNoNeighbour(component[0], measured, settings, kind, diary);

                continue;
            }

            var bundle = new List<PipeGroupMember>(component.Count);
            foreach (var index in component)
                bundle.Add(measured[index]);

            // Members are sorted before stretches are cut, and each stretch is sorted the same
            // way.
            bundle.Sort(sortOrder);

            var groupId = nextGroupId++;
            groups.Add(
                new PipeGroup(
                    groupId,
                    kind,
                    alongDirection,
                    sidewaysDirection,
                    origin,
                    bundle,
                    CutIntoStretches(groupId, bundle, settings, sortOrder, diary)));
        }
    }

    /// <summary>
    ///     Orders pipes across the run by their sideways position, ties broken by element id.
    /// </summary>
    private static int SortHorizontally(PipeGroupMember a, PipeGroupMember b)
    {
        var bySideways = a.SidewaysPositionMm.CompareTo(b.SidewaysPositionMm);
        // The element id tie-break makes the order total, so pipes at the same sideways position
        // always sort the same way.
        return bySideways != 0 ? bySideways : a.ElementId.CompareTo(b.ElementId);
    }

    /// <summary>
    ///     Orders risers by plan X, then plan Y, ties broken by element id.
    /// </summary>
    private static int SortByPlanPosition(PipeGroupMember a, PipeGroupMember b)
    {
        var byX = a.PlanPositionMm.X.CompareTo(b.PlanPositionMm.X);
        if (byX != 0) return byX;

        var byY = a.PlanPositionMm.Y.CompareTo(b.PlanPositionMm.Y);
        return byY != 0 ? byY : a.ElementId.CompareTo(b.ElementId);
    }

    /// <summary>
    ///     Cuts a group into stretches between its adjacent stations. Each pipe's ends are snapped to the
    ///     stations, a pipe belongs to every stretch it covers whole, and a stretch with fewer than two
    ///     pipes is dropped, its pipe getting the dropped span recorded in the diary.
    /// </summary>
    private static List<PipeStretch> CutIntoStretches(
        int groupId,
        IReadOnlyList<PipeGroupMember> members,
        PipeGroupingSettings settings,
        Comparison<PipeGroupMember> sortOrder,
        Diary diary)
    {
        var allMarks = new List<double>(members.Count * 2);
        foreach (var member in members)
        {
            allMarks.Add(member.AlongStartMm);
            allMarks.Add(member.AlongEndMm);
        }

        var stationMarks = SnapMarks(allMarks, settings.MarkSnapToleranceMm);

        // Each pipe's ends snapped to the stations.
        var adjusted = new (double Start, double End)[members.Count];
        for (var index = 0; index < members.Count; index++)
        {
            adjusted[index] = (
                SnapToNearestMark(members[index].AlongStartMm, stationMarks, settings.MarkSnapToleranceMm),
                SnapToNearestMark(members[index].AlongEndMm, stationMarks, settings.MarkSnapToleranceMm));

            // The ends are equal exactly when both snapped to the same station.
            if (adjusted[index].Start == adjusted[index].End)
                diary.RecordDroppedSpan(
                    members[index].ElementId,
                    members[index].AlongLengthMm,
                    $"its ends snapped to the same station at {adjusted[index].Start:0} mm, " +
                    "leaving no shared span");
        }

        var stretches = new List<PipeStretch>();
        for (var stationIndex = 0; stationIndex + 1 < stationMarks.Count; stationIndex++)
        {
            var stretchStart = stationMarks[stationIndex];
            var stretchEnd = stationMarks[stationIndex + 1];

            var stretchMembers = new List<PipeGroupMember>();
            for (var index = 0; index < members.Count; index++)
            {
                // A pipe joins a stretch only if its snapped range covers the whole stretch. A
                // pipe ending inside the stretch is left out of it.
                if (adjusted[index].Start > stretchStart || adjusted[index].End < stretchEnd) continue;
                stretchMembers.Add(members[index]);
            }

            var stretchLength = stretchEnd - stretchStart;

            // A stretch with one pipe records a dropped span for that pipe. An empty stretch
            // records nothing.
            if (stretchMembers.Count < 2)
            {
                foreach (var member in stretchMembers)
                    diary.RecordDroppedSpan(
                        member.ElementId,
                        stretchLength,
                        "nowhere along it does another pipe of its group run beside it");
                continue;
            }

            stretchMembers.Sort(sortOrder);
            stretches.Add(new PipeStretch(groupId, stretchStart, stretchEnd, stretchMembers));
        }

        return stretches;
    }

    /// <summary>
    ///     Sorts the marks and drops every mark that lies within the tolerance of the last mark kept.
    /// </summary>
    private static List<double> SnapMarks(List<double> rawMarks, double toleranceMm)
    {
        // The caller's list is sorted in place; both callers pass a list built only for this call.
        rawMarks.Sort();
        var clustered = new List<double>();
        foreach (var m in rawMarks)
        {
            // Each mark is compared with the last mark kept, not with its raw predecessor.
            // Example, tolerance 5 mm: 0, 4 and 8 keep 0 and 8, because 4 is within 5 of 0 while 8
            // is 8 from it.
            if (clustered.Count > 0 && m - clustered[^1] <= toleranceMm)
                continue;

            clustered.Add(m);
        }

        return clustered;
    }

    private static double SnapToNearestMark(double value, IReadOnlyList<double> marks, double toleranceMm)
    {
        // Marks are scanned in ascending order and the first within tolerance is returned. A value
        // farther than tolerance from every mark comes back unchanged.
        foreach (var mark in marks)
        {
            if (Math.Abs(value - mark) <= toleranceMm)
                return mark;
        }

        return value;
    }

    /// <summary>
    ///     Why each pipe came out of the groups, so <see cref="WriteNotes" /> can give every pipe that is in
    ///     no stretch a reason.
    /// </summary>
    private sealed class Diary
    {
        public Dictionary<ElementKey, string> NoNeighbour { get; } = new();

        public Dictionary<ElementKey, StationSplit> StationSplits { get; } = new();

        /// <summary>
        ///     The longest span each pipe was dropped over, and why.
        /// </summary>
        public Dictionary<ElementKey, (double StretchLengthMm, string Reason)> DroppedSpan { get; } =
            new();

        /// <summary>
        ///     Why a pipe alone in its bucket was kept apart from a bucket of the same direction.
        /// </summary>
        public Dictionary<ElementKey, string> BucketReason { get; } = new();

        public void RecordDroppedSpan(ElementKey elementId, double spanLengthMm, string reason)
        {
            // Only a strictly longer span replaces the recorded one, so on a tie the first reason
            // stays.
            if (DroppedSpan.TryGetValue(elementId, out var recorded) && recorded.StretchLengthMm >= spanLengthMm)
                return;

            DroppedSpan[elementId] = (spanLengthMm, reason);
        }
    }
}
