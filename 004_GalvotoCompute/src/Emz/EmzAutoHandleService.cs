/*
 * Turns a committed Emz plan into final placements: browser-placed sites become placed tags, and
 * sites flagged for automatic handling are solved against one shared spatial index. Resolve builds
 * the host geometries and converter used by both paths, and returns early when no site needs
 * solving. Otherwise it seeds the index with collision elements, view obstacles, pre-existing tags
 * and the browser-placed tags, then calls Solve. Solve adds each accepted site's tags to that same
 * index, so later sites avoid earlier ones. In both branches the converter's Complete call
 * assembles the returned placement.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Handles the Solve option: resolves every Emz site, then solves the sites
/// flagged AutoHandle with the exact Automatic 2 secondary-placement core.
/// </summary>
public static class EmzAutoHandleService
{
    public static EmzCommitPlacement Resolve(
        EmzSceneBuildResult scene,
        EmzCommitPlan plan,
        EmzDrawingFrame frame,
        OverflowVisualFrame visualFrame,
        TagSizeMap sizes,
        PipelineModel model,
        IReadOnlyList<RawCollisionElement> collisionElements,
        IReadOnlyList<RawViewObstacle> viewObstacles,
        IReadOnlyList<PreExistingTagObstacle> existingTags,
        PlacementCropBoundary crop,
        GlobalPlacementSettings settings,
        SecondaryGroupLayoutProfile layoutProfile)
    {
        // One source of truth for orientation/reading-frame geometry: every
        // Emz member footprint inside the duct surface and in every index is
        // derived from the same HorizontalFootprintAxis the design row drives.
        var hostGeometries = PlacementEngine.BuildElementGeometries(model)
            .ToDictionary(host => host.ElementId);

        // The converter and the world index share this same host-geometry dictionary, so host
        // footprints seen by the solver match those the converter measures against.
        var converter = new EmzCommitPlanConverter(
            scene.Payload, scene.SiteBindings, frame, sizes, hostGeometries);
        var browserBlocks = converter.ConvertPlaced(plan);
        // With no auto-handle sites the spatial index is never built, and Complete receives null
        // in place of a solve result.
        if (plan.AutoHandleSiteIds.Count == 0)
        {
            return converter.Complete(plan, browserBlocks, autoHandle: null);
        }

        // Unresolved world: the run's other obstacles are indexed once and the
        // resolved Emz tags join them as placed obstacles inside the solve.
        var worldElements = PlacementEngine.BuildCollisionElementGeometries(
                collisionElements,
                model.ViewContext.NonBlockingElementIds,
                model.ViewPlacementGeometry)
            .Concat(hostGeometries.Values)
            .ToArray();
        var worldIndex = SecondarySpatialIndexBuilder.Build(worldElements);
        ViewObstacleIndexSeeder.SeedAll(worldIndex, viewObstacles);
        // Grouping by ElementId before ToDictionary keeps ids that appear more than once, for
        // example in both the collision and host lists, from throwing; the first geometry's group
        // is used.
        PlacementOrchestrator.SeedPreExistingTags(
            worldIndex,
            existingTags,
            worldElements.GroupBy(e => e.ElementId)
                .ToDictionary(g => g.Key, g => g.First().ElementGroup));

        // Browser-placed tags enter the index before any solve, so auto-handled sites are placed
        // around them.
        foreach (var member in browserBlocks.SelectMany(block => block.Members))
        {
            worldIndex.InsertTag(member);
        }

        var autoHandle = Solve(
            plan.AutoHandleSiteIds, converter, worldIndex, visualFrame,
            crop, settings, layoutProfile);
        return converter.Complete(plan, browserBlocks, autoHandle);
    }

    internal static EmzAutoHandleResult Solve(
        IReadOnlyList<string> siteIds,
        EmzCommitPlanConverter converter,
        SpatialIndex index,
        OverflowVisualFrame frame,
        PlacementCropBoundary crop,
        GlobalPlacementSettings settings,
        SecondaryGroupLayoutProfile layoutProfile)
    {
        // Same solver sequencing as Solve mode: each accepted site's tags
        // join the index before the next site is solved, so Emz sites also
        // place around each other's tags.
        var solved = new List<SecondaryGroupPlacementResult>();
        var failed = new List<string>();
        // Sites are solved in list order; an earlier accepted site claims space that later sites
        // must avoid.
        foreach (var siteId in siteIds)
        {
            var site = converter.BuildGroup(siteId);
            // The first candidate's geometry serves as the anchor for both the center space and
            // the safe edges of the whole site.
            var lineAnchor = site.Candidates[0].Geometry;
            try
            {
                // Every member is oriented horizontally with a zero offset and is readable along
                // the undirected line axis, with its footprint on ScreenRightAxis, the same axis
                // passed to the rigid layout below.
                var orientations = site.Candidates
                    .Select(c => new SecondaryMemberOrientation(
                        c.CandidateId,
                        TagOrientation.Horizontal,
                        0d,
                        c.MeasurementRotationCorrectionRadians,
                        true,
                        TagReadableAngleMode.UndirectedLineReadableAxis)
                    {
                        LocalTagSize = c.ReadingFrameTagSize,
                        HorizontalFootprintAxis = frame.ScreenRightAxis,
                    })
                    .ToArray();
                var rigidLayout = SecondaryRigidLayoutBuilder.Build(
                    site,
                    orientations,
                    settings.IntraTagPaddingMm,
                    frame.ScreenRightAxis,
                    frame.ScreenUpAxis,
                    layoutProfile);
                var centerSpace = SecondaryCenterSpaceBuilder.Build(
                    rigidLayout, lineAnchor, index, crop, settings);
                var safeEdges = SafeEdgeCalculator.CalculateSafeEdges(lineAnchor, settings);
                var legalArea = SecondaryLegalAreaFinder.FindForPlacementLazy(
                    centerSpace,
                    safeEdges,
                    settings.SecondaryLeaderMinimumFirstLegMm,
                    frame,
                    settings.LeaderAttachmentSides,
                    5000d,
                    null);
                var result = SecondaryPlacementSolver.Solve(
                    legalArea, index, settings, crop, safeEdges, leaderLimits: null);
                // A successful result is still rejected if any leader intersection has no element
                // id.
                if (result.IsSuccess
                    && !result.LeaderIntersections.Any(hit => hit.IntersectedElementId is null))
                {
                    solved.Add(result);
                    foreach (var member in result.PlacedMembers)
                    {
                        index.InsertTag(member);
                    }

                    // Skips the failure record below; only rejected or throwing sites reach it.
                    continue;
                }
            }
            catch (SecondaryPlacementContractException exception)
            {
                // Only contract exceptions are logged and counted as failed sites; any other
                // exception propagates out of Resolve.
                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"EMZ AutoHandle site={siteId}: {exception.Message}");
            }

            failed.Add(siteId);
        }

        // Solved results keep their acceptance order; failed holds only site ids.
        return new EmzAutoHandleResult(solved, failed);
    }
}
