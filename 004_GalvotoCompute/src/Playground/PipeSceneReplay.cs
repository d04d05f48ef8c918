using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Topology.PipeGrouping;

namespace Galvoto.Compute.Playground;

/// <summary>
/// Runs the production Phase 5 placement pipeline over a pipe scene record: group the pipes, plan every leader in comb
/// mode, and score the result. This is the same spatial-index, grouping, and placement-planner path as the
/// PipeTagAnalysisFunction command.
/// </summary>
public static class PipeSceneReplay
{
    /// <param name="settings">Leader and tag geometry in millimetres of the published view, scaled internally to that view. Defaults when null.</param>
    /// <param name="searchSettings">The leader-placement cost weights and departure limit. Defaults when null.</param>
    /// <param name="planSettings">The comb planner's settings.</param>
    public static PipeSceneResult Run(
        PipeScene scene,
        PipeLeaderSettings? settings = null,
        PipeLeaderPlacementSearchSettings? searchSettings = null,
        PipeLeaderPlanSettings? planSettings = null)
    {
        if (scene is null)
        {
            throw new System.ArgumentNullException(nameof(scene));
        }

        PipeLeaderSettings viewSettings = (settings ?? PipeLeaderSettings.Default).ScaleToView(scene.ViewScale);
        PipeLeaderPlacementSearchSettings viewSearchSettings =
            (searchSettings ?? PipeLeaderPlacementSearchSettings.Default).ScaleToView(scene.ViewScale);

        var spatialIndex = BuildIndex(scene);

        PipeGroupingResult grouping = PipeGrouper.Group(ToGroupingInputs(scene), PipeGroupingSettings.Default);
        var viewRight = new Vector2D(scene.ViewRight[0], scene.ViewRight[1]);

        // Keep the grouping's own group and stretch order: the planner's regret ranking breaks ties by input order, and
        // draw order must follow it for the outward-offset accumulation to match the engine run.
        var requests = new List<PipeLeaderRequest>();
        // Kept in step with requests, one group id per request; ToResult looks up a plan entry's
        // group by indexing this list with the entry's Key.
        var requestGroupIds = new List<int>();
        foreach (PipeGroup group in grouping.Groups)
        {
            // Riser groups get no request, so they show up in neither the combs nor the failures.
            if (group.Kind == PipeGroupKind.Riser)
            {
                continue;
            }

            // A bundle's stretches pack side by side across its full footprint, so a neighbouring pipe in the same
            // bundle must not be reported as an element the leader crosses.
            var bundleElementIds = group.AllMembers.Select(member => member.ElementId).ToList();
            foreach (PipeStretch stretch in group.Stretches)
            {
                requests.Add(ToRequest(scene, group, stretch, viewRight, bundleElementIds));
                requestGroupIds.Add(group.GroupId);
            }
        }

        IReadOnlyList<PipeLeaderPlanEntry> plan = PipeLeaderPlacementPlanner.PlaceAll(
            requests,
            spatialIndex,
            viewSettings,
            viewSearchSettings,
            planSettings,
            true);

        return ToResult(scene, plan, requestGroupIds, viewSearchSettings.Weights);
    }

    private static SpatialIndex BuildIndex(PipeScene scene)
    {
        var index = new SpatialIndex(300d);
        foreach (PipeSceneObstacle obstacle in scene.Obstacles)
        {
            Point2D[] points = ToPoints(obstacle.Points);
            // Fewer than three points enclose no area, so that obstacle is left out of the index.
            if (points.Length < 3)
            {
                continue;
            }

            // The match ignores case. Any other kind, null included, is indexed as geometry.
            var kind = string.Equals(obstacle.Kind, "text", System.StringComparison.OrdinalIgnoreCase)
                ? SpatialEntryKind.Text
                : SpatialEntryKind.Geometry;
            index.Insert(points, ElementKey.Host(obstacle.ElementId), kind);
        }

        return index;
    }

    private static List<PipeGroupingInput> ToGroupingInputs(PipeScene scene)
    {
        return scene.Pipes.Select(pipe =>
        {
            var input = new PipeGroupingInput(
                ElementKey.Host(pipe.ElementId),
                new Point3D(pipe.Start[0], pipe.Start[1], pipe.Start[2]),
                new Point3D(pipe.End[0], pipe.End[1], pipe.End[2]),
                pipe.DiameterMm,
                pipe.System,
                pipe.CenterElevationMm)
            {
                InsulationThicknessMm = pipe.InsulationThicknessMm,
            };
            // Only the view direction comes from the scene; every other field of this view context
            // is fixed.
            input = input with { IsThroughViewContinuation = PipeAngleLimits.Default.IsRiser(
                new RawPoint(pipe.Start[0], pipe.Start[1], pipe.Start[2]),
                new RawPoint(pipe.End[0], pipe.End[1], pipe.End[2]),
                new RawViewContext(
                    0L,
                    string.Empty,
                    50d,
                    false,
                    default(RawBoundingBox),
                    default,
                    new RawPoint(scene.ViewDirection[0], scene.ViewDirection[1], scene.ViewDirection[2]),
                    default,
                    default)) };
            input = input with { IsSloped = PipeAngleLimits.Default.IsSloped(
                new RawPoint(pipe.Start[0], pipe.Start[1], pipe.Start[2]),
                new RawPoint(pipe.End[0], pipe.End[1], pipe.End[2])) };
            return input;
        }).ToList();
    }

    private static PipeLeaderRequest ToRequest(
        PipeScene scene,
        PipeGroup group,
        PipeStretch stretch,
        Vector2D viewRight,
        System.Collections.Generic.IReadOnlyCollection<ElementKey> bundleElementIds)
    {
        // Every member gets the scene's single tag size, whatever its diameter.
        var members = stretch.Members.Select(member => new PipeLeaderMember(
            member.ElementId,
            member.SidewaysPositionMm,
            member.DiameterMm,
            scene.TagWidthMm,
            scene.TagHeightMm)
        {
            InsulationThicknessMm = member.InsulationThicknessMm,
        }).ToList();

        return new PipeLeaderRequest(
            group.AlongDirection,
            group.SidewaysDirection,
            group.OriginMm,
            stretch.AlongStartMm,
            stretch.AlongEndMm,
            members,
            viewRight)
        {
            BundleElementIds = bundleElementIds,
        };
    }

    private static PipeSceneResult ToResult(
        PipeScene scene,
        IReadOnlyList<PipeLeaderPlanEntry> plan,
        List<int> groupIds,
        PipeLeaderScoreWeights weights)
    {
        var result = new PipeSceneResult
        {
            Name = scene.Name,
            Weights = new System.Collections.Generic.Dictionary<string, double>
            {
                ["outward"] = weights.Outward,
                ["alongSlide"] = weights.AlongSlide,
                ["angledReach"] = weights.AngledReach,
                ["elementCrossing"] = weights.ElementCrossing,
                ["room"] = weights.Room,
            },
        };

        foreach (PipeLeaderPlanEntry entry in plan)
        {
            // This assumes each entry's Key is its request's position in the requests list built
            // in Run.
            int groupId = groupIds[entry.Key];
            PipeLeaderPlacement placement = entry.Placement;
            if (!placement.Succeeded)
            {
                result.Failures.Add(new PipeSceneFailure
                {
                    Key = entry.Key,
                    GroupId = groupId,
                    Reason = placement.FailureReason ?? "unknown",
                });
                continue;
            }

            // Only successful placements reach here, and they are taken to carry a layout.
            PipeLeaderLayout layout = placement.Layout!;
            result.Combs.Add(new PipeSceneComb
            {
                Key = entry.Key,
                GroupId = groupId,
                Shape = layout.Shape.ToString(),
                DepartureAngleDegrees = layout.Departure.AngleDegrees,
                AngledReachMm = AngledReachMm(entry.Request, layout),
                ExtraBlockOffsetMm = layout.Offsets.ExtraBlockOffsetMm,
                AlongShiftMm = layout.Offsets.AlongShiftMm,
                Cost = placement.Cost,
                AloneCost = entry.AloneCost,
                Crossings = placement.Crossings.Select(crossing => crossing.ElementId.ElementId).ToList(),
                Leaders = layout.Leaders.Select(leader => ToSceneLeader(layout, leader)).ToList(),
            });
        }

        // Score reads the Combs and Failures just filled, so it must run after the loop.
        result.Score = Score(plan, result);
        return result;
    }

    private static PipeSceneLeader ToSceneLeader(PipeLeaderLayout layout, PipeLeader leader)
    {
        // Path is a flat x,y list of four values for a straight leader, or six when there is an
        // elbow.
        var path = new List<double> { leader.AttachPoint.X, leader.AttachPoint.Y };
        if (leader.ElbowPoint is { } elbow)
        {
            path.Add(elbow.X);
            path.Add(elbow.Y);
        }

        path.Add(leader.TagNearEdgePoint.X);
        path.Add(leader.TagNearEdgePoint.Y);

        // Tag corners order matching the engine replay's ToPayload, so a record's tag_box corner i is the same corner
        // in both engines.
        PipeLeaderBox box = leader.TagBox;
        Point2D[] corners =
        {
            layout.ToPlan(box.RightMinMm, box.UpMinMm),
            layout.ToPlan(box.RightMaxMm, box.UpMinMm),
            layout.ToPlan(box.RightMaxMm, box.UpMaxMm),
            layout.ToPlan(box.RightMinMm, box.UpMaxMm),
        };

        return new PipeSceneLeader
        {
            ElementId = leader.ElementId.ElementId,
            Path = path.ToArray(),
            TagBox = corners.SelectMany(corner => new[] { corner.X, corner.Y }).ToArray(),
        };
    }

    /// <summary>
    /// Comb mode optimises the whole comb, not the leader, so the scene's own jog, slide, and crossing totals do not
    /// necessarily agree with what the planner scored: a comb that slides along the run has a shorter leader than the
    /// leader-only search would find undisplaced, and the planner usually keeps it because the whole is cheaper.
    /// Regret here is against the cheapest single leader the planner considered, so it measures what the comb pipeline
    /// actually trades away with every other leader in the scene.
    /// </summary>
    private static PipeSceneScore Score(IReadOnlyList<PipeLeaderPlanEntry> plan, PipeSceneResult result)
    {
        // Regret counts only placed entries whose alone cost is finite.
        var regrets = plan
            .Where(entry => entry.Placement.Succeeded && !double.IsInfinity(entry.AloneCost))
            .Select(entry => entry.Regret)
            .ToList();

        // Failures that had no finite cost even alone count as unplaceable, not failed. Five
        // failures with two unplaceable gives Failed 3.
        int unplaceable = plan.Count(entry => !entry.Placement.Succeeded && double.IsInfinity(entry.AloneCost));

        return new PipeSceneScore
        {
            Placed = result.Combs.Count,
            Failed = result.Failures.Count - unplaceable,
            Unplaceable = unplaceable,
            TotalOutwardMm = result.Combs.Sum(comb => comb.ExtraBlockOffsetMm),
            TotalAlongShiftMm = result.Combs.Sum(comb => System.Math.Abs(comb.AlongShiftMm)),
            TotalAngledReachMm = result.Combs.Sum(comb => comb.AngledReachMm),
            TotalCrossings = result.Combs.Sum(comb => comb.Crossings.Count),
            TotalRegret = regrets.Sum(),
            WorstRegret = regrets.Count == 0 ? 0d : regrets.Max(),
        };
    }

    /// <summary>
    /// How far the departing leg reaches out of the comb, measured along the run.
    /// </summary>
    /// <remarks>
    /// The engine replay computes this with its two-segment polyline's DotProduct(Normalize()). Here it is the same
    /// value from the leg directly: a dot product along the run reads the along components alone, and Normalize only
    /// scales, so neither needs the polyline's separate up coordinates.
    /// </remarks>
    private static double AngledReachMm(PipeLeaderRequest request, PipeLeaderLayout layout)
    {
        // Max throws on an empty sequence, so a layout with no leaders reaches 0.
        if (layout.Leaders.Count == 0)
        {
            return 0;
        }

        Vector2D along = request.AlongDirection.Normalize();
        return layout.Leaders.Max(leader =>
        {
            // Without an elbow the leader is one straight leg, which runs to the drawn end.
            Point2D departing = leader.ElbowPoint ?? leader.DrawnEndPoint;
            // Only the along reach counts, in either direction. Attach (0,0), elbow (30,40), along
            // (1,0) gives 30.
            return System.Math.Abs((departing - leader.AttachPoint).DotProduct(along));
        });
    }

    private static Point2D[] ToPoints(double[] flat)
    {
        // Integer division drops a trailing odd value. Seven numbers give three points, and the
        // seventh is ignored.
        var points = new Point2D[flat.Length / 2];
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = new Point2D(flat[i * 2], flat[i * 2 + 1]);
        }

        return points;
    }
}
