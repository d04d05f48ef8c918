using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Placement.PipeLeaders;

// Remark: PipeLeader placement search - walks a grid of candidate
// offsets, scores each collision-clean candidate (outward shift + angled
// leader length, less clear room) and keeps the cheapest. Reports
// IsPlaced = false when nothing is clear.
public static class PipeLeaderPlacementSearch
{
    /// <summary>
    /// Floating-point slack on the attachment-window bounds, so a leader
    /// attaching exactly at a bound is not refused only because of rounding.
    /// </summary>
    private const double AttachmentWindowToleranceMm = 0.000001;

    /// <summary>
    /// Uses a fresh, empty comb set, so no earlier placements block this search.
    /// </summary>
    public static PipeLeaderPlacement Find(
        PipeLeaderRequest request,
        SpatialIndex obstacles,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings)
        => Find(request, obstacles, new PipeLeaderPlacedCombs(), settings, searchSettings);

    /// <summary>
    /// Searches the natural comb shape first and the turned comb only if that finds nothing legal,
    /// then squeezes the winner inward. Any legal natural spot beats every turned spot, whatever
    /// the scores.
    /// </summary>
    public static PipeLeaderPlacement Find(
        PipeLeaderRequest request,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (obstacles == null) throw new ArgumentNullException(nameof(obstacles));
        if (combs == null) throw new ArgumentNullException(nameof(combs));
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        if (searchSettings == null) throw new ArgumentNullException(nameof(searchSettings));

        HashSet<ElementKey> ownElementIds = request.OwnElementIds();
        int traceId = PipeLeaderSearchTrace.Start(request, combs.Count);
        (PipeLeaderLayout? best, double bestCost, int legalCount, string? firstFailure) =
            Walk(request, obstacles, combs, settings, searchSettings, ownElementIds, shape: null, traceId, "natural");

        // When no natural-shape spot is clear, the same block is tried
        // again with a turned comb.
        PipeLeaderShape? bestShape = null;
        // The turned pass runs only when no natural candidate was legal. When it also finds
        // nothing, firstFailure keeps the natural pass's value.
        if (best == null)
        {
            (PipeLeaderLayout? turned, double turnedCost, int turnedLegalCount, string? turnedFailure) =
                Walk(request, obstacles, combs, settings, searchSettings, ownElementIds,
                    shape: PipeLeaderShape.TurnedComb, traceId, "turned");
            if (turned != null)
            {
                best = turned;
                bestCost = turnedCost;
                legalCount = turnedLegalCount;
                firstFailure = turnedFailure;
                bestShape = PipeLeaderShape.TurnedComb;
            }
        }

        if (best == null)
        {
            // firstFailure is non-null only when no arrangement succeeded at all. Arrangements
            // that succeed but are never legal fall through to this generic reason.
            var noPath = new PipeLeaderPlacement(
                Succeeded: false,
                FailureReason: firstFailure ?? "no clear spot for the tags in any of the four arrangements",
                Layout: null!,
                Crossings: Array.Empty<PipeLeaderCrossing>());
            PipeLeaderSearchTrace.Finished(traceId, noPath);
            return noPath;
        }

        // Squeeze the block inward from the winner: a nearer offset is kept
        // only when it scores no worse.
        (PipeLeaderLayout layout, double cost) = SqueezeIn(
            request, best, bestCost, obstacles, combs, ownElementIds, settings, searchSettings, bestShape, traceId);

        // Crossings are recomputed on the squeezed layout, because it may differ from the walk's
        // winner.
        var placement = new PipeLeaderPlacement(
            Succeeded: true,
            FailureReason: null!,
            Layout: layout,
            Crossings: PipeLeaderObstacles.ElementCrossings(
                layout, obstacles, ownElementIds, searchSettings.LeaderClearanceMm))
        {
            Cost = cost,
            LegalSpotCount = legalCount
        };
        PipeLeaderSearchTrace.Candidate(
            traceId,
            "winner",
            layout,
            result: "selected",
            reason: "lowest-cost",
            detail: null,
            angledReachMm: AngledReachMm(request, layout),
            cost: cost,
            crossings: placement.Crossings.Count,
            roomMm: null);
        PipeLeaderSearchTrace.Finished(traceId, placement);
        return placement;
    }

    /// <summary>One pass over the arrange ladder for a fixed comb shape.</summary>
    private static (PipeLeaderLayout? Best, double Cost, int LegalCount, string? FirstFailure) Walk(
        PipeLeaderRequest request,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings,
        ISet<ElementKey> ownElementIds,
        PipeLeaderShape? shape,
        int traceId,
        string tracePass)
    {
        // Returns a null Best and an infinite Cost when nothing is legal. The ladder has only the
        // perpendicular departure for the turned comb.
        PipeLeaderScoreWeights weights = searchSettings.Weights;
        PipeLeaderLayout? best = null;
        double bestCost = double.PositiveInfinity;
        int legalCount = 0;
        string? firstFailure = null;
        bool anyArranged = false;

        // A turned comb's departure is the given reading by construction, not a
        // ladder rung.
        PipeLeaderDeparture[] ladder = shape == PipeLeaderShape.TurnedComb
            ? new[] { PipeLeaderDeparture.Perpendicular }
            : searchSettings.Departures.OrderByDescending(d => d.AngleDegrees).ToArray();

        // Each step outward (candidates are minted in ascending block-offset
        // order) adds its outward cost, so once the best legal score beats
        // that added cost no further step can win - the walk stops early.
        // Strictly positive cost terms guarantee the bound is sound.
        double stepMm = System.Math.Max(1.0, searchSettings.BlockOffsetStepMm);
        // The step is clamped to at least 1 mm, so the loop always ends. A negative maximum offset
        // skips the loop, and the pass returns no winner and no failure reason.
        for (double blockOffset = 0; blockOffset <= searchSettings.MaxExtraBlockOffsetMm; blockOffset += stepMm)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            // At this offset no candidate can score below its outward term less the largest room
            // discount. Example: Outward 2, StepMm 10, MaxRoomDiscount 3 and offset 30 mm give a
            // floor of 3, so an incumbent of 2.5 ends the walk.
            if (best != null && bestCost <= weights.Outward * (blockOffset / weights.StepMm) - weights.MaxRoomDiscount)
            {
                break;
            }

            // Order sets tie-breaks, since only a strictly lower score replaces the incumbent.
            // Smaller offsets win first, then side order, then steeper departures (the ladder runs
            // from the highest angle down), then smaller slides.
            foreach (PipeLeaderSide side in PipeLeaderSide.All)
            {
                foreach (PipeLeaderDeparture departure in ladder)
                {
                    PipeLeaderLayout anchor = PipeLeaderArranger.Arrange(
                        request, side, settings,
                        new PipeLeaderOffsets(blockOffset, 0),
                        departure, shape);
                    if (!anchor.Succeeded)
                    {
                        // Only the first arrange failure is kept. It is reported only when no
                        // arrangement in the pass succeeded.
                        firstFailure ??= anchor.FailureReason;
                        PipeLeaderSearchTrace.ArrangeRejected(
                            traceId,
                            tracePass,
                            side,
                            departure,
                            new PipeLeaderOffsets(blockOffset, 0),
                            shape,
                            anchor.FailureReason);
                        continue;
                    }

                    anyArranged = true;
                    double angledReach = AngledReachMm(request, anchor);
                    // The anchor already exceeds the reach cap, so every slide of it is skipped.
                    if (angledReach > searchSettings.MaxAngledReachMm)
                    {
                        // The anchor depends only on (blockOffset, departure),
                        // not the slide, so its whole slide column goes too.
                        if (traceId != 0)
                        {
                            PipeLeaderSearchTrace.Candidate(
                                traceId,
                                tracePass,
                                anchor,
                                result: "rejected",
                                reason: "reach-cap",
                                detail: $"maximum:{searchSettings.MaxAngledReachMm:F1}",
                                angledReachMm: angledReach,
                                cost: null,
                                crossings: null,
                                roomMm: null);
                        }
                        continue;
                    }

                    double departureCost = DepartureAngleCost(weights, departure);
                    // This bound leaves out the slide and crossing terms and takes the full room
                    // discount. It stays a true floor only while those weights are non-negative.
                    double scoreLowerBound = weights.Outward * (blockOffset / weights.StepMm)
                        + weights.AngledReach * (angledReach / weights.StepMm)
                        + departureCost
                        - weights.MaxRoomDiscount;
                    if (best != null && bestCost <= scoreLowerBound)
                    {
                        if (traceId != 0)
                        {
                            PipeLeaderSearchTrace.Candidate(
                                traceId,
                                tracePass,
                                anchor,
                                result: "skipped",
                                reason: "score-lower-bound",
                                detail: $"incumbent:{bestCost:F3};lower-bound:{scoreLowerBound:F3}",
                                angledReachMm: angledReach,
                                cost: null,
                                crossings: null,
                                roomMm: null);
                        }
                        continue;
                    }

                    // Slide 0 reuses the anchor instead of arranging it again.
                    foreach (double slide in Slides(anchor.MaxAlongShiftMm, searchSettings.AlongStepMm))
                    {
                        AutoTagLiveProgress.ThrowIfCancelRequested();
                        PipeLeaderLayout candidate = slide == 0
                            ? anchor
                            : PipeLeaderArranger.Arrange(request, side, settings,
                                new PipeLeaderOffsets(blockOffset, slide), departure, shape);
                        // A slide the arranger cannot build is skipped silently. Neither the
                        // failure reason nor the trace records it.
                        if (!candidate.Succeeded)
                        {
                            continue;
                        }

                        double? score = ScoreIfLegal(
                            request, candidate, obstacles, combs, ownElementIds, searchSettings,
                            traceId, tracePass);
                        if (score == null)
                        {
                            continue;
                        }

                        legalCount++;
                        // Strict comparison keeps the earlier candidate on equal scores.
                        if (score.Value < bestCost)
                        {
                            best = candidate;
                            bestCost = score.Value;
                        }
                    }
                }
            }
        }

        // firstFailure is cleared once any arrangement succeeded, so a failure reason means the
        // arranger itself never produced a layout.
        return (best, bestCost, legalCount, anyArranged ? null : firstFailure);
    }

    // ── Settling the additive placement ───────────────────────────────────

    /// <summary>
    /// Turns a layout into a <see cref="PlacedComb"/> under the given key,
    /// padded by twice the leader clearance (at least 1 mm).
    /// </summary>
    public static PlacedComb ToPlacedComb(
        int key,
        PipeLeaderLayout layout,
        PipeLeaderPlacementSearchSettings searchSettings)
        => new(key, layout, System.Math.Max(1, searchSettings.LeaderClearanceMm * 2));

    // ── Scoring the candidates ────────────────────────────────────────────

    /// <summary>
    /// The score of a candidate layout, or null when it is not legal: a
    /// leader attaching outside the host's attachment window, a footprint
    /// leaving the crop, a blocked tag, a leader hitting text or another
    /// leader, or an angled reach over the cap.
    /// </summary>
    private static double? ScoreIfLegal(
        PipeLeaderRequest request,
        PipeLeaderLayout layout,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        ISet<ElementKey> ownElementIds,
        PipeLeaderPlacementSearchSettings searchSettings,
        int traceId = 0,
        string tracePass = "untraced")
    {
        // Attachment positions are measured along the normalized host direction from OriginMm.
        // AlongStartMm and AlongEndMm may come in either order.
        Vector2D along = request.AlongDirection.Normalize();
        double alongMinMm = System.Math.Min(request.AlongStartMm, request.AlongEndMm);
        double alongMaxMm = System.Math.Max(request.AlongStartMm, request.AlongEndMm);
        // Each leader must attach within the middle 85% of the host's span
        // along its direction.
        double alongMarginMm = (alongMaxMm - alongMinMm) * 0.075;
        foreach (PipeLeader leader in layout.Leaders)
        {
            double attachmentMm = (leader.AttachPoint - request.OriginMm).DotProduct(along);
            if (attachmentMm < alongMinMm + alongMarginMm - AttachmentWindowToleranceMm
                || attachmentMm > alongMaxMm - alongMarginMm + AttachmentWindowToleranceMm)
            {
                if (traceId != 0)
                {
                    PipeLeaderSearchTrace.Candidate(
                        traceId,
                        tracePass,
                        layout,
                        result: "rejected",
                        reason: "attachment-window",
                        detail: $"element:{leader.ElementId};position:{attachmentMm:F1};allowed:{alongMinMm + alongMarginMm:F1}..{alongMaxMm - alongMarginMm:F1}",
                        angledReachMm: null,
                        cost: null,
                        crossings: null,
                        roomMm: null);
                }
                return null;
            }
        }

        PlacementCropBoundary? crop = searchSettings.CropBoundary;
        // The padded footprint is used here, the same one other placements see. Every tag box and
        // every leader run must lie inside the crop.
        if (crop != null && !crop.IsUncropped)
        {
            // Key 0 is a throwaway, because this comb is only measured and never stored.
            PlacedComb occupied = ToPlacedComb(0, layout, searchSettings);
            foreach (OBB box in System.Linq.Enumerable.Concat(
                occupied.TagBoxes, occupied.LeaderRuns))
            {
                if (!crop.ContainsFootprint(TagFootprint2D.Oriented(box)))
                {
                    PipeLeaderSearchTrace.Candidate(
                        traceId,
                        tracePass,
                        layout,
                        result: "rejected",
                        reason: "crop",
                        detail: "occupied-footprint-outside",
                        angledReachMm: null,
                        cost: null,
                        crossings: null,
                        roomMm: null);
                    return null;
                }
            }
        }

        if (PipeLeaderObstacles.AnyTagBlocked(layout, obstacles, combs, searchSettings.TagClearanceMm))
        {
            // The blocker description is a second, costlier query, so it is built only when
            // tracing.
            string? blocker = traceId == 0
                ? null
                : PipeLeaderObstacles.FirstTagBlockerDescription(layout, obstacles, combs, searchSettings.TagClearanceMm);
            PipeLeaderSearchTrace.Candidate(
                traceId,
                tracePass,
                layout,
                result: "rejected",
                reason: "tag-blocked",
                detail: blocker,
                angledReachMm: null,
                cost: null,
                crossings: null,
                roomMm: null);
            return null;
        }

        // One leader clearance applies to text and other leaders alike.
        if (PipeLeaderObstacles.AnyLeaderHitsTextOrLeader(layout, obstacles, combs, searchSettings.LeaderClearanceMm))
        {
            string? blocker = traceId == 0
                ? null
                : PipeLeaderObstacles.FirstLeaderBlockerDescription(layout, obstacles, combs, searchSettings.LeaderClearanceMm);
            PipeLeaderSearchTrace.Candidate(
                traceId,
                tracePass,
                layout,
                result: "rejected",
                reason: "leader-blocked",
                detail: blocker,
                angledReachMm: null,
                cost: null,
                crossings: null,
                roomMm: null);
            return null;
        }

        PipeLeaderScoreWeights weights = searchSettings.Weights;
        double angledReachMm = AngledReachMm(request, layout);
        if (angledReachMm > searchSettings.MaxAngledReachMm)
        {
            // The same hard disqualification as the
            // pre-score prune, kept as an exact check for any caller that
            // scores layouts directly rather than through the walk.
            if (traceId != 0)
            {
                PipeLeaderSearchTrace.Candidate(
                    traceId,
                    tracePass,
                    layout,
                    result: "rejected",
                    reason: "reach-cap",
                    detail: $"maximum:{searchSettings.MaxAngledReachMm:F1}",
                    angledReachMm: angledReachMm,
                    cost: null,
                    crossings: null,
                    roomMm: null);
            }
            return null;
        }

        int crossingCount = PipeLeaderObstacles.CountElementCrossings(
            layout, obstacles, ownElementIds, searchSettings.LeaderClearanceMm);
        double clearRoomMm = PipeLeaderObstacles.ClearRoomMm(
            layout, obstacles, combs, weights.RoomLadderMm);

        // Lower is better, and clear room is the only term that subtracts. Example: Outward 2,
        // StepMm 10, offset 20 mm and no other terms give 4. Adding 30 mm of clear room at Room
        // 0.5 lowers it to 2.5.
        double score = weights.Outward * (layout.Offsets.ExtraBlockOffsetMm / weights.StepMm)
            + weights.AlongSlide * (System.Math.Abs(layout.Offsets.AlongShiftMm) / weights.StepMm)
            + weights.AngledReach * (angledReachMm / weights.StepMm)
            + DepartureAngleCost(weights, layout.Departure)
            + weights.ElementCrossing * crossingCount
            - weights.Room * (clearRoomMm / weights.StepMm);
        PipeLeaderSearchTrace.Candidate(
            traceId,
            tracePass,
            layout,
            result: "legal",
            reason: "scored",
            detail: null,
            angledReachMm: angledReachMm,
            cost: score,
            crossings: crossingCount,
            roomMm: clearRoomMm);
        return score;
    }

    /// <summary>
    /// The cost of a departure: perpendicular is free, and every 15 degrees
    /// away from it adds one departure-angle step.
    /// </summary>
    private static double DepartureAngleCost(PipeLeaderScoreWeights weights, PipeLeaderDeparture departure)
        => weights.DepartureAngleStep * ((90 - departure.AngleDegrees) / 15.0);

    /// <summary>
    /// The largest reach along the host of any leader's angled run, measured
    /// from its attach point to its elbow (or drawn end). Zero for a
    /// perpendicular departure or a layout without leaders.
    /// </summary>
    private static double AngledReachMm(PipeLeaderRequest request, PipeLeaderLayout layout)
    {
        // Max needs a non-empty sequence, so an empty leader list returns 0 first.
        if (layout.Departure.IsPerpendicular || layout.Leaders.Count == 0)
        {
            return 0;
        }
        Vector2D along = request.AlongDirection.Normalize();
        // Uses the elbow when present and otherwise the drawn end. The sign is dropped, so a reach
        // in either direction counts the same.
        return layout.Leaders.Max(leader =>
            System.Math.Abs((((leader.ElbowPoint ?? leader.DrawnEndPoint) - leader.AttachPoint)
                .DotProduct(along))));
    }

    /// <summary>
    /// The along shifts to try around the anchor: anchor first, then
    /// alternating positive and negative steps outward, then both extremes.
    /// </summary>
    private static IEnumerable<double> Slides(double maxShiftMm, double stepMm)
    {
        yield return 0;
        if (maxShiftMm <= 0)
        {
            yield break;
        }
        // Example: a maximum of 25 with a step of 10 yields 0, 10, -10, 20, -20, 25, -25. Because
        // the loop stops short of the maximum, a maximum of 20 yields each extreme only once.
        double step = System.Math.Max(1.0, stepMm);
        for (double shift = step; shift < maxShiftMm; shift += step)
        {
            yield return shift;
            yield return -shift;
        }
        yield return maxShiftMm;
        yield return -maxShiftMm;
    }

    /// <summary>
    /// Bisects inward (toward the host) for a tighter legal block offset,
    /// for <see cref="PipeLeaderPlacementSearchSettings.SqueezePasses"/>
    /// halvings between the winner's offset and one block-offset step inside
    /// it. A midpoint is accepted when it is legal and scores no worse than
    /// the best so far.
    /// </summary>
    private static (PipeLeaderLayout Layout, double Cost) SqueezeIn(
        PipeLeaderRequest request,
        PipeLeaderLayout winner,
        double winnerCost,
        SpatialIndex obstacles,
        PipeLeaderPlacedCombs combs,
        ISet<ElementKey> ownElementIds,
        PipeLeaderSettings settings,
        PipeLeaderPlacementSearchSettings searchSettings,
        PipeLeaderShape? shape,
        int traceId)
    {
        // A winner already at offset 0 cannot move inward.
        double outwardMm = winner.Offsets.ExtraBlockOffsetMm;
        if (outwardMm <= 0)
        {
            return (winner, winnerCost);
        }

        // The bracket runs from one walk step inside the winner up to the winner, floored at 0.
        // Example: offset 30 with step 10 bisects between 20 and 30, first trying 25.
        double inwardMm = System.Math.Max(0, outwardMm - System.Math.Max(1.0, searchSettings.BlockOffsetStepMm));
        var best = winner;
        double bestCost = winnerCost;
        for (int pass = 0; pass < searchSettings.SqueezePasses; pass++)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            double midpointMm = (inwardMm + outwardMm) / 2.0;
            // Side, slide and departure stay fixed, so only the block offset changes.
            PipeLeaderLayout candidate = PipeLeaderArranger.Arrange(
                request, winner.Side, settings,
                new PipeLeaderOffsets(midpointMm, winner.Offsets.AlongShiftMm),
                winner.Departure, shape);
            // A failed arrangement counts as illegal, which moves the inner bound outward.
            double? score = !candidate.Succeeded
                ? null
                : ScoreIfLegal(
                    request,
                    candidate,
                    obstacles,
                    combs,
                    ownElementIds,
                    searchSettings,
                    traceId,
                    "squeeze");
            // Accepting equal scores prefers the tighter offset. A zero or negative pass count
            // leaves the winner unchanged.
            if (score is { } legalScore && legalScore <= bestCost)
            {
                best = candidate;
                bestCost = legalScore;
                outwardMm = midpointMm;
            }
            else
            {
                inwardMm = midpointMm;
            }
        }
        return (best, bestCost);
    }
}
