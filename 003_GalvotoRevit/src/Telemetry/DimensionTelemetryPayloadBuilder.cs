/*
 * Turns the counts and results of one dimensioning run into a new flat dictionary of telemetry
 * metrics keyed by camelCase strings. Build serves plan runs over ducts, pipes and penetrations in
 * any mix, summing their figures into shared totals and adding pipe and penetration keys only when
 * those results are passed. BuildSection serves section runs over ducts, equipment or both. Both
 * split unplaced requests with DimensionLayoutDiagnosis.IsDuctLimit: requests it matches count as
 * skipped, the rest as not placed by layout. Both then add one key per skip reason, unplaced
 * reason, failed write status and obstacle kind that occurs, plus stage timings when given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Dimensioning;
using Galvoto.Revit.Dimensioning;

namespace Galvoto.Revit.Telemetry
{
    public static class DimensionTelemetryPayloadBuilder
    {
        /// <summary>
        /// Only plan is checked for null; outcomes, unplaced and obstacles are read straight away.
        /// The types flags are validated by PlanTypeNames, which throws before any payload exists.
        /// If pipes or penetrations is null, every pipe or penetration term below becomes zero and
        /// their own keys are left out.
        /// </summary>
        public static IReadOnlyDictionary<string, object> Build(
            bool wholeView,
            int pickedCount,
            int minimumLengthMm,
            int ductsCaptured,
            int gridsVisible,
            DimensionRequestPlan plan,
            int searchRegions,
            IReadOnlyList<DimensionAvoidanceObstacle> obstacles,
            IReadOnlyList<DimensionUnplacedRequest> unplaced,
            IReadOnlyList<DimensionWriteOutcome> outcomes,
            DimensionTextStyle textStyle,
            DimensionRunTimings timings,
            long processingTimeMs,
            DimensionElementTypes types = DimensionElementTypes.Ducts,
            int pipesCaptured = 0,
            PipeDimensionRunResult pipes = null,
            int maximumExtensionMm = 0,
            int ductDimensionsPastEnd = 0,
            int penetrationsCaptured = 0,
            PenoDimensionRunResult penetrations = null)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            // Every outcome lands in exactly one of added and needWhere, so the two always sum to
            // outcomes.Count.
            var added = outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created);
            var needWhere = outcomes.Count(outcome => outcome.Status != DimensionWriteStatus.Created);
            // Counts unplaced requests that IsDuctLimit does not match. The matched remainder,
            // partition, goes to skipped instead of needReview. For example, 5 unplaced with 2
            // matches gives 3 here and 2 in partition.
            var layoutDescriptors = unplaced
                .Count(request => !DimensionLayoutDiagnosis.IsDuctLimit(request.Reason));
            var partition = unplaced.Count - layoutDescriptors;
            // When pipes is present its Plan is dereferenced without a check, while Layout may be
            // null and then yields empty stacks and unplaced legs. The penetration lines below
            // likewise assume Plan is set.
            var pipeBundles = pipes?.Plan.Bundles ?? Array.Empty<PipeDimensionBundle>();
            var pipeSkips = pipes?.Plan.Skips ?? Array.Empty<PipeDimensionSkip>();
            var pipeStacks = pipes?.Layout?.Stacks ?? Array.Empty<PipeDimensionStack>();
            var pipeUnplaced = pipes?.Layout?.Unplaced ?? Array.Empty<PipeDimensionUnplaced>();
            var pipeOutcomes = pipes?.Outcomes ?? Array.Empty<PipeDimensionWriteOutcome>();
            // Pipe planning is counted per leg, not per bundle: bundles of 3 and 2 legs give 5
            // toward requestsPlanned.
            var pipeLegsPlanned = pipeBundles.Sum(bundle => bundle.Legs.Count);
            var pipeAdded = pipeOutcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created);
            // Subtracting created writes from all pipe writes leaves exactly the failed ones,
            // matching how needWhere is counted for ducts.
            var pipeNeedWhere = pipeOutcomes.Count - pipeAdded;
            var penPlan = penetrations?.Plan.Requests ?? Array.Empty<DimensionRequest>();
            var penSkips = penetrations?.Plan.Skips ?? Array.Empty<PenoDimensionSkip>();
            var penUnplaced = penetrations?.Unplaced ?? Array.Empty<DimensionUnplacedRequest>();
            var penOutcomes = penetrations?.Outcomes ?? Array.Empty<DimensionWriteOutcome>();
            var penAdded = penOutcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created);
            var penNeedWhere = penOutcomes.Count - penAdded;
            // Only duct and penetration outcomes are joined here. Pipe outcomes stay out of
            // dimensionsAddedAfterFallback and positionsRejectedByRevit.
            var allOutcomes = outcomes.Concat(penOutcomes).ToArray();

            // The move ladder's landings, kept apart from first-try writes.
            var movedAdded = allOutcomes.Count(outcome =>
                outcome.Status == DimensionWriteStatus.Created && outcome.Rejected.Count > 0);

            // Names come out in the fixed order ducts, pipes, penetrations, and later names are
            // capitalised and prefixed with "And". Ducts|Pipes gives "ductsAndPipes", and a
            // selection run then reports scope "selectedDuctsAndPipes".
            var planTypeNames = PlanTypeNames(types);
            var planType = planTypeNames[0]
                + string.Concat(planTypeNames.Skip(1).Select(name => "And" + Capitalized(name)));

            // needReview always equals notPlacedByLayout plus notPlacedRevitRejected. skipped also
            // absorbs the IsDuctLimit matches held in partition. Keys added by the loops below use
            // indexer assignment, so a name clash overwrites instead of throwing.
            var payload = new Dictionary<string, object>
            {
                ["scope"] = wholeView ? "wholeView" : "selected" + Capitalized(planType),
                ["types"] = planType,
                ["pickedCount"] = pickedCount,
                ["minimumLengthMm"] = minimumLengthMm,
                ["maximumExtensionMm"] = maximumExtensionMm,
                ["ductsCaptured"] = ductsCaptured,
                ["gridsVisible"] = gridsVisible,
                ["requestsPlanned"] = plan.Requests.Count + pipeLegsPlanned + penPlan.Count,
                ["dimensionsAdded"] = added + pipeAdded + penAdded,
                ["dimensionsAddedAfterFallback"] = movedAdded,
                ["dimensionsAddedPastEnd"] = ductDimensionsPastEnd + (pipes?.AddedPastEnd ?? 0),
                ["positionsRejectedByRevit"] = allOutcomes.Sum(outcome => outcome.Rejected.Count),
                ["needReview"] = layoutDescriptors + needWhere
                    + pipeUnplaced.Count + pipeNeedWhere
                    + penUnplaced.Count + penNeedWhere,
                ["notPlacedByLayout"] = layoutDescriptors + pipeUnplaced.Count + penUnplaced.Count,
                ["notPlacedRevitRejected"] = needWhere + pipeNeedWhere + penNeedWhere,
                ["skipped"] = plan.Skips.Count + partition + pipeSkips.Count + penSkips.Count,
                ["searchRegions"] = searchRegions,
                ["obstacles"] = obstacles.Count,
                ["textSizePaperMm"] = textStyle.SizePaperMm,
                ["textOffsetPaperMm"] = textStyle.GapPaperMm,
                ["textStyleFallback"] = textStyle == DimensionTextStyle.Fallback,
                ["processingTimeMs"] = processingTimeMs
            };

            // Each distinct reason becomes its own key, such as "skipped" followed by the reason's
            // name. Reasons that never occur get no key, so readers must treat a missing key as
            // zero.
            foreach (var group in plan.Skips.GroupBy(skip => skip.Reason))
            {
                payload[$"skipped{group.Key}"] = group.Count();
            }

            // This breakdown covers every unplaced request, including the IsDuctLimit matches that
            // the totals count as skipped.
            foreach (var group in unplaced.GroupBy(request => request.Reason))
            {
                payload[$"unplaced{group.Key}"] = group.Count();
            }

            // Only failed writes are broken down by status; successful ones are already in
            // dimensionsAdded.
            foreach (var group in outcomes
                .Where(outcome => outcome.Status != DimensionWriteStatus.Created)
                .GroupBy(outcome => outcome.Status))
            {
                payload[$"write{group.Key}"] = group.Count();
            }

            // Obstacles are broken down by kind; their total is already in obstacles.
            foreach (var group in obstacles.GroupBy(obstacle => obstacle.Kind))
            {
                payload[$"obstacles{group.Key}"] = group.Count();
            }

            // Pipe keys appear only when a pipe result was passed, which tells a run without pipes
            // apart from one that placed none. pipesCaptured is reported only here.
            if (pipes != null)
            {
                payload["pipesCaptured"] = pipesCaptured;
                payload["pipeDimensionsPlanned"] = pipeLegsPlanned;
                payload["pipeDimensionsAdded"] = pipeAdded;
                // The pipe result does this count itself, choosing placements by TextPastGrid.
                payload["pipeDimensionsPastGrid"] = pipes.Added(placement => placement.TextPastGrid);
                payload["pipeDimensionsPastEnd"] = pipes.AddedPastEnd;
                payload["pipeStacks"] = pipeStacks.Count;
                // Unlike the duct side, pipe legs are not split with IsDuctLimit: every unplaced
                // leg and every failed write counts as not placed.
                payload["pipeNotPlaced"] = pipeUnplaced.Count + pipeNeedWhere;
                payload["pipeSkipped"] = pipeSkips.Count;

                foreach (var group in pipeSkips.GroupBy(skip => skip.Reason))
                {
                    payload[$"pipeSkipped{group.Key}"] = group.Count();
                }

                foreach (var group in pipeUnplaced.GroupBy(leg => leg.Reason))
                {
                    payload[$"pipeUnplaced{group.Key}"] = group.Count();
                }

                foreach (var group in pipeOutcomes
                    .Where(outcome => outcome.Status != DimensionWriteStatus.Created)
                    .GroupBy(outcome => outcome.Status))
                {
                    payload[$"pipeWrite{group.Key}"] = group.Count();
                }
            }

            // Penetration keys follow the same rule as pipes: they are written only when a result
            // is passed. All penetration unplaced requests count toward needReview, with no
            // IsDuctLimit split.
            if (penetrations != null)
            {
                payload["penetrationsCaptured"] = penetrationsCaptured;
                payload["penetrationDimensionsPlanned"] = penPlan.Count;
                payload["penetrationDimensionsAdded"] = penAdded;
                payload["penetrationNotPlaced"] = penUnplaced.Count + penNeedWhere;
                payload["penetrationSkipped"] = penSkips.Count;

                foreach (var group in penSkips.GroupBy(skip => skip.Reason))
                {
                    payload[$"penetrationSkipped{group.Key}"] = group.Count();
                }

                foreach (var group in penUnplaced.GroupBy(request => request.Reason))
                {
                    payload[$"penetrationUnplaced{group.Key}"] = group.Count();
                }

                foreach (var group in penOutcomes
                    .Where(outcome => outcome.Status != DimensionWriteStatus.Created)
                    .GroupBy(outcome => outcome.Status))
                {
                    payload[$"penetrationWrite{group.Key}"] = group.Count();
                }
            }

            // Only a run that times itself reports where its time went.
            if (timings != null)
            {
                payload["captureMs"] = timings.CaptureMs;
                payload["planMs"] = timings.PlanMs;
                payload["obstaclesMs"] = timings.ObstaclesMs;
                payload["layoutMs"] = timings.LayoutMs;
                payload["writeMs"] = timings.WriteMs;
            }

            return payload;
        }

        /// <summary>
        /// Rejects a run with none of ducts, pipes or penetrations, and any run carrying Equipment,
        /// even when Equipment is mixed with other flags. Ducts|Equipment throws here, though
        /// BuildSection accepts it.
        /// </summary>
        private static IReadOnlyList<string> PlanTypeNames(DimensionElementTypes types)
        {
            var names = new List<string>();

            if (types.HasFlag(DimensionElementTypes.Ducts))
            {
                names.Add("ducts");
            }

            if (types.HasFlag(DimensionElementTypes.Pipes))
            {
                names.Add("pipes");
            }

            if (types.HasFlag(DimensionElementTypes.Penetrations))
            {
                names.Add("penetrations");
            }

            if (names.Count == 0 || types.HasFlag(DimensionElementTypes.Equipment))
            {
                throw new ArgumentOutOfRangeException(nameof(types), types,
                    "A plan run reads ducts, pipes, penetrations or a mix of them.");
            }

            return names;
        }

        private static string Capitalized(string name)
        {
            // name must be non-empty; callers pass only the fixed type names or a plan type built
            // from them.
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// Section counterpart of Build with a single element list: it adds viewKind "section",
        /// reports levelsVisible, counts plan.Runs as requests, and has no pipe, penetration,
        /// search-region or length keys.
        /// </summary>
        public static IReadOnlyDictionary<string, object> BuildSection(
            bool wholeView,
            int pickedCount,
            DimensionElementTypes types,
            int elementsCaptured,
            int levelsVisible,
            SectionDimensionPlan plan,
            IReadOnlyList<DimensionAvoidanceObstacle> obstacles,
            IReadOnlyList<DimensionUnplacedRequest> unplaced,
            IReadOnlyList<DimensionWriteOutcome> outcomes,
            DimensionTextStyle textStyle,
            DimensionRunTimings timings,
            long processingTimeMs)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            var added = outcomes.Count(outcome => outcome.Status == DimensionWriteStatus.Created);
            // A created outcome with at least one rejected position was landed by a retry, not by
            // the first try.
            var movedAdded = outcomes.Count(outcome =>
                outcome.Status == DimensionWriteStatus.Created && outcome.Rejected.Count > 0);
            var needWhere = outcomes.Count(outcome => outcome.Status != DimensionWriteStatus.Created);

            var layoutDescriptors = unplaced
                .Count(request => !DimensionLayoutDiagnosis.IsDuctLimit(request.Reason));
            var partition = unplaced.Count - layoutDescriptors;

            // Accepts exactly Ducts, Equipment or both; any other value, Pipes included, throws.
            var typeName = types switch
            {
                DimensionElementTypes.Ducts => "ducts",
                DimensionElementTypes.Equipment => "equipment",
                DimensionElementTypes.Ducts | DimensionElementTypes.Equipment => "ductsAndEquipment",
                _ => throw new ArgumentOutOfRangeException(nameof(types), types,
                    "A section run reads ducts, equipment or both.")
            };

            // The default branch is reached only for Ducts|Equipment, because the switch above has
            // already thrown for every other value.
            var selectedScopeName = types switch
            {
                DimensionElementTypes.Ducts => "selectedDucts",
                DimensionElementTypes.Equipment => "selectedEquipment",
                _ => "selectedDuctsAndEquipment"
            };

            var payload = new Dictionary<string, object>
            {
                ["viewKind"] = "section",
                ["scope"] = wholeView ? "wholeView" : selectedScopeName,
                ["types"] = typeName,
                ["pickedCount"] = pickedCount,
                ["elementsCaptured"] = elementsCaptured,
                ["levelsVisible"] = levelsVisible,
                ["requestsPlanned"] = plan.Runs.Count,
                ["dimensionsAdded"] = added,
                ["dimensionsAddedAfterFallback"] = movedAdded,
                ["positionsRejectedByRevit"] = outcomes.Sum(outcome => outcome.Rejected.Count),
                ["needReview"] = layoutDescriptors + needWhere,
                ["notPlacedByLayout"] = layoutDescriptors,
                ["notPlacedRevitRejected"] = needWhere,
                ["skipped"] = plan.Skips.Count + partition,
                ["obstacles"] = obstacles.Count,
                ["textSizePaperMm"] = textStyle.SizePaperMm,
                ["textOffsetPaperMm"] = textStyle.GapPaperMm,
                ["textStyleFallback"] = textStyle == DimensionTextStyle.Fallback,
                ["processingTimeMs"] = processingTimeMs
            };

            // These breakdowns and the optional timings follow the same rules as in Build: one key
            // for each reason, failed status or obstacle kind that occurs.
            foreach (var group in plan.Skips.GroupBy(skip => skip.Reason))
            {
                payload[$"skipped{group.Key}"] = group.Count();
            }

            foreach (var group in unplaced.GroupBy(request => request.Reason))
            {
                payload[$"unplaced{group.Key}"] = group.Count();
            }

            foreach (var group in outcomes
                .Where(outcome => outcome.Status != DimensionWriteStatus.Created)
                .GroupBy(outcome => outcome.Status))
            {
                payload[$"write{group.Key}"] = group.Count();
            }

            foreach (var group in obstacles.GroupBy(obstacle => obstacle.Kind))
            {
                payload[$"obstacles{group.Key}"] = group.Count();
            }

            if (timings != null)
            {
                payload["captureMs"] = timings.CaptureMs;
                payload["planMs"] = timings.PlanMs;
                payload["obstaclesMs"] = timings.ObstaclesMs;
                payload["layoutMs"] = timings.LayoutMs;
                payload["writeMs"] = timings.WriteMs;
            }

            return payload;
        }
    }
}
