/*
 * Writes JSON trace lines for one pipe leader search and keeps a per-search tally of candidate
 * decisions. Start hands out a search id and opens an empty tally; Candidate and ArrangeRejected
 * each log one candidate and bump the tally; Finished removes the tally and writes it with the
 * final placement. An id of 0 means tracing is off, and every later call returns at once for it.
 * The tallies are shared across threads and guarded by one lock, and counts for an id that has
 * finished or never started are dropped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;

namespace Galvoto.Compute.Logging
{
    internal static class PipeLeaderSearchTrace
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Search id to a tally of decision key to count; an entry exists only between Start and
        /// Finished.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> DecisionCounts = new();
        /// <summary>
        /// Interlocked.Increment makes the first id 1, so 0 never names a real search and can mean
        /// "not traced".
        /// </summary>
        private static int _nextSearchId;

        public static int Start(PipeLeaderRequest request, int placedCombCount)
        {
            // Returning 0 here turns every other method into a no-op for this search.
            if (!PlacementTraceLogger.Enabled) return 0;
            int searchId = Interlocked.Increment(ref _nextSearchId);
            lock (Gate)
            {
                DecisionCounts[searchId] = new Dictionary<string, int>();
            }
            // Frame origin and directions are written as [x, y] arrays, next to the host element
            // ids, bundle ids and along range.
            PlacementTraceLogger.Write("PIPE_SEARCH " + JsonSerializer.Serialize(new
            {
                searchId,
                hostIds = request.Members.Select(member => member.ElementId).ToArray(),
                bundleIds = request.BundleElementIds.ToArray(),
                origin = Point(request.OriginMm),
                along = Vector(request.AlongDirection),
                sideways = Vector(request.SidewaysDirection),
                request.AlongStartMm,
                request.AlongEndMm,
                placedCombCount
            }));
            return searchId;
        }

        public static void ArrangeRejected(
            int searchId,
            string pass,
            PipeLeaderSide side,
            PipeLeaderDeparture departure,
            PipeLeaderOffsets offsets,
            PipeLeaderShape? forcedShape,
            string reason)
        {
            // There is no layout yet at this stage, so the raw side, departure and offsets are
            // logged; result is fixed to "rejected", reason to "arrange", and the caller's reason
            // goes into detail.
            WriteCandidate(searchId, pass, side, departure, offsets, forcedShape, "rejected", "arrange", reason);
        }

        public static void Candidate(
            int searchId,
            string pass,
            PipeLeaderLayout layout,
            string result,
            string reason,
            string? detail = null,
            double? angledReachMm = null,
            double? cost = null,
            int? crossings = null,
            double? roomMm = null)
        {
            if (searchId == 0) return;
            string side = Side(layout.Side);
            // The key holds only pass, side, angle, result and reason, so candidates that differ
            // only in shape or offsets share one count; for example pass "p", side "A/B", angle
            // 30, result "ok", reason "r" gives "p|A/B|30|ok|r".
            CountDecision(searchId, $"{pass}|{side}|{layout.Departure.AngleDegrees}|{result}|{reason}");
            // tagBlock is null when the layout has no box, otherwise four numbers in the order
            // right-min, up-min, right-max, up-max; each leader gives its attach point, optional
            // elbow and drawn end.
            PlacementTraceLogger.Write("PIPE_CANDIDATE " + JsonSerializer.Serialize(new
            {
                searchId,
                pass,
                shape = layout.Shape.ToString(),
                side,
                angle = layout.Departure.AngleDegrees,
                extra = layout.Offsets.ExtraBlockOffsetMm,
                slide = layout.Offsets.AlongShiftMm,
                result,
                reason,
                detail,
                angledReachMm,
                cost,
                crossings,
                roomMm,
                tagBlock = layout.TagBlockBox == null ? null : new[]
                {
                    layout.TagBlockBox.RightMinMm,
                    layout.TagBlockBox.UpMinMm,
                    layout.TagBlockBox.RightMaxMm,
                    layout.TagBlockBox.UpMaxMm
                },
                leaders = layout.Leaders.Select(leader => new
                {
                    leader.ElementId,
                    attach = Point(leader.AttachPoint),
                    elbow = leader.ElbowPoint == null ? null : Point(leader.ElbowPoint.Value),
                    end = Point(leader.DrawnEndPoint)
                }).ToArray()
            }));
        }

        public static void Finished(int searchId, PipeLeaderPlacement placement)
        {
            if (searchId == 0) return;
            Dictionary<string, int>? decisions;
            lock (Gate)
            {
                // Reading and removing under one lock means any later CountDecision for this id
                // finds nothing and does nothing; decisions stays null if Start never registered
                // the id and is then written as null.
                DecisionCounts.TryGetValue(searchId, out decisions);
                DecisionCounts.Remove(searchId);
            }
            // The layout fields come out null when the placement has no layout, and cost is
            // written only on success.
            PlacementTraceLogger.Write("PIPE_SEARCH_RESULT " + JsonSerializer.Serialize(new
            {
                searchId,
                succeeded = placement.Succeeded,
                placement.FailureReason,
                shape = placement.Layout?.Shape.ToString(),
                side = placement.Layout is null ? null : Side(placement.Layout.Side),
                angle = placement.Layout?.Departure.AngleDegrees,
                extra = placement.Layout?.Offsets.ExtraBlockOffsetMm,
                slide = placement.Layout?.Offsets.AlongShiftMm,
                cost = placement.Succeeded ? placement.Cost : (double?)null,
                placement.LegalSpotCount,
                decisions
            }));
        }

        private static void WriteCandidate(
            int searchId,
            string pass,
            PipeLeaderSide side,
            PipeLeaderDeparture departure,
            PipeLeaderOffsets offsets,
            PipeLeaderShape? forcedShape,
            string result,
            string reason,
            string detail)
        {
            if (searchId == 0) return;
            string sideName = Side(side);
            CountDecision(searchId, $"{pass}|{sideName}|{departure.AngleDegrees}|{result}|{reason}");
            // Shape falls back to "Natural" when no shape was forced.
            PlacementTraceLogger.Write("PIPE_CANDIDATE " + JsonSerializer.Serialize(new
            {
                searchId,
                pass,
                shape = forcedShape?.ToString() ?? "Natural",
                side = sideName,
                angle = departure.AngleDegrees,
                extra = offsets.ExtraBlockOffsetMm,
                slide = offsets.AlongShiftMm,
                result,
                reason,
                detail
            }));
        }

        /// <summary>
        /// Formats the side as "BlockSide/AlongSide", the same text used in the decision key.
        /// </summary>
        private static string Side(PipeLeaderSide side) => $"{side.BlockSide}/{side.AlongSide}";

        private static void CountDecision(int searchId, string decision)
        {
            lock (Gate)
            {
                // An unknown id is ignored rather than opening a new tally, so counts cannot
                // outlive Finished.
                if (!DecisionCounts.TryGetValue(searchId, out Dictionary<string, int>? decisions))
                {
                    return;
                }
                // A missing key leaves count at 0, so the first occurrence stores 1.
                decisions.TryGetValue(decision, out int count);
                decisions[decision] = count + 1;
            }
        }

        private static double[] Point(Point2D point) => new[] { point.X, point.Y };
        private static double[] Vector(Vector2D vector) => new[] { vector.X, vector.Y };
    }
}
