/*
 * Runs placement for one run of candidates. After the null checks it builds host geometry from the
 * model and blocker geometry from the collision elements, then sorts each candidate into a
 * skipped, pipe or standard list. A PlacementOrchestrator places the standard candidates.
 * PipeCombPlacementStage then lays out the pipe candidates against a spatial index seeded with the
 * model, the view obstacles, the pre-existing tags and every tag the orchestrator placed, so the
 * comb stage must run after the orchestrator. Both results are concatenated into one
 * PlacementOutput.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.PipeLeaders;
using Galvoto.Compute.Placement.Secondary;

namespace Galvoto.Compute.Placement;

public sealed partial class PlacementEngine
{
    /// <summary>
    /// Places a run's measured candidates. Pipe candidates are laid out as leader combs beside their runs,
    /// after every other candidate went through the primary and secondary passes; a candidate whose host
    /// has no placement geometry or whose tag was not measured is skipped. Accepted tags and secondary
    /// groups are handed to the callbacks as soon as they are committed.
    /// </summary>
    public PlacementOutput RunPlacement(
        IReadOnlyList<PhysicalTagCandidate> candidates,
        PipelineModel model,
        IReadOnlyList<RawCollisionElement> collisionElements,
        IReadOnlyList<RawViewObstacle> viewObstacles,
        IReadOnlyList<PreExistingTagObstacle> preExistingTagObstacles,
        TagSizeMap tagSizes,
        RuntimeGalvotoSettings config,
        int viewScale,
        PlacementCropBoundary cropBoundary,
        OverflowVisualFrame? overflowVisualFrame = null,
        Action<PlacedTag>? onTagAccepted = null,
        Action<SecondaryGroupPlacementResult>? onGroupAccepted = null)
    {
        Guard.ThrowIfNull(candidates);
        Guard.ThrowIfNull(model);
        Guard.ThrowIfNull(collisionElements);
        Guard.ThrowIfNull(viewObstacles);
        Guard.ThrowIfNull(preExistingTagObstacles);
        Guard.ThrowIfNull(tagSizes);
        Guard.ThrowIfNull(config);
        // This runs only after the null checks above, so it always receives non-null obstacle
        // lists; ViewPlacementGeometry itself may be null.
        PlacementObstacleCoordinateGuard.Validate(model.ViewPlacementGeometry, viewObstacles, preExistingTagObstacles);

        // AutoTagMapping may be null, in which case the ?. passes null settings to FromConfig
        // along with the view scale and the leader attachment sides.
        var settings = GlobalPlacementSettings.FromConfig(
            config.AutoTagMapping?.GlobalPlacementSettings,
            viewScale,
            config.GlobalSettings.LeaderAttachmentSides);
        // Only these geometries become hosts. Collision elements join allElements as obstacles
        // only, so a candidate whose element appears only among the collision elements is skipped
        // below.
        var taggedGeometries = BuildElementGeometries(model);
        var allElements = taggedGeometries
            .Concat(BuildCollisionElementGeometries(
                collisionElements,
                model.ViewContext.NonBlockingElementIds,
                model.ViewPlacementGeometry))
            .ToArray();
        // The indexer assignment means a repeated ElementId keeps the last geometry instead of
        // throwing.
        var hostById = new Dictionary<Elements.ElementKey, ElementPlacementGeometry>();
        foreach (var geometry in taggedGeometries)
            hostById[geometry.ElementId] = geometry;

        var conventions = new ConventionResolver(DefaultConventionBundle.Build(), config.AutoTagMapping, config.MappingIndex);
        var skipped = new List<PlacementSkippedCandidate>();
        var standard = new List<PlacementCandidate>();
        var pipes = new List<PlacementCandidate>();
        // Each candidate lands in exactly one list, in input order. The host test runs first, so a
        // candidate that lacks both a host and a measurement is reported for its host.
        foreach (var candidate in candidates)
        {
            if (!hostById.TryGetValue(candidate.ElementId, out var host))
            {
                skipped.Add(new PlacementSkippedCandidate(candidate, "its host has no placement geometry in this view"));
                continue;
            }

            if (!tagSizes.TryGetProfile(candidate.Id, out var profile))
            {
                skipped.Add(new PlacementSkippedCandidate(candidate, "its tag was not measured"));
                continue;
            }

            // Optional measurements fall back as follows: the reading frame size and the text
            // become null, the note size becomes default, and the minimum arrow leg becomes 0.
            var placementCandidate = new PlacementCandidate(
                candidate,
                host,
                conventions.Resolve(host, candidate.PlacementContentType),
                profile.Size,
                profile.RotationCorrectionRadians,
                profile.TagCenterToAnchorOffset)
            {
                MeasurementTagCenterToLeaderAttachOffset = profile.TagCenterToLeaderAttachOffset,
                ReadingFrameTagSize = tagSizes.TryGetReadingFrameSize(candidate.Id, out var frameSize) ? frameSize : null,
                MeasuredText = tagSizes.TryGetText(candidate.Id, out var text) ? text : null,
                ReadingNoteSize = tagSizes.ReadingNoteSizes.TryGetValue(candidate.Id, out var noteSize) ? noteSize : default,
                MinimumArrowLegMm = tagSizes.MinimumArrowLegsMm.TryGetValue(candidate.Id, out var armLeg) ? armLeg : 0d,
                TagOrientationSetting = config.TagOrientation.For(candidate.ElementGroup, candidate.InstanceName),
            };
            (candidate.ElementGroup == ElementGroup.Pipe ? pipes : standard).Add(placementCandidate);
        }

        var orchestrator = new PlacementOrchestrator(settings, config.DuctInsideLayout, overflowVisualFrame)
        {
            PrimaryPlaced = onTagAccepted,
            SecondaryGroupPlaced = onGroupAccepted,
            SecondaryGroupLayout = config.SecondaryGroupLayout,
        };
        // Only the standard candidates are passed here, and no debug drawing is requested.
        var output = orchestrator.RunPlacement(
            standard, allElements, preExistingTagObstacles, viewObstacles, cropBoundary, debugDraw: null);
        // With no pipe candidates the comb stage is skipped, so PipeCombDrawings and
        // CollapsedPipeCandidateIds keep their empty defaults.
        if (pipes.Count == 0)
            return new PlacementOutput(output.PlacedTags, output.FailedCandidates, skipped, output.SecondaryResults);

        // The combs avoid the model, the view's annotations, the tags already in the view and
        // every tag the passes above placed.
        var obstacles = PlacementOrchestrator.BuildSpatialIndex(allElements);
        ViewObstacleIndexSeeder.SeedAll(obstacles, viewObstacles);
        PlacementOrchestrator.SeedPreExistingTags(
            obstacles, preExistingTagObstacles, PlacementOrchestrator.BuildHostGroupIndex(allElements));
        foreach (var placed in output.PlacedTags)
            obstacles.InsertTag(placed);
        // Only members of successful secondary groups are inserted; members of a failed group do
        // not become obstacles.
        foreach (var placed in output.SecondaryResults.Where(group => group.IsSuccess).SelectMany(group => group.PlacedMembers))
            obstacles.InsertTag(placed);

        // Both settings are rescaled by viewScale, and the crop boundary is then set on the scaled
        // search settings.
        var leaderSettings = new PipeLeaderSettings { Convention = model.PipeLeaderConvention }.ScaleToView(viewScale);
        var searchSettings = PipeLeaderPlacementSearchSettings.Default.ScaleToView(viewScale);
        searchSettings.CropBoundary = cropBoundary;
        // When angled leaders are not allowed, the departures are narrowed to perpendicular only.
        if (!model.AllowAngledPipeLeaders)
            searchSettings.Departures = [PipeLeaderDeparture.Perpendicular];
        // With no overflow frame, the screen's right axis comes from OverflowVisualFrame.Drawing.
        var combs = PipeCombPlacementStage.Run(
            pipes,
            model.PipeGrouping,
            model.Pipes,
            obstacles,
            (overflowVisualFrame ?? OverflowVisualFrame.Drawing).ScreenRightAxis,
            leaderSettings,
            searchSettings);
        // Comb tags reach onTagAccepted only after the whole comb stage returns, in its output
        // order; onGroupAccepted receives nothing from the combs.
        if (onTagAccepted is not null)
        {
            foreach (var placed in combs.PlacedTags)
                onTagAccepted(placed);
        }

        // Orchestrator tags and failures come first and comb tags and failures after them; skipped
        // candidates and secondary results pass through unchanged.
        return new PlacementOutput(
            [.. output.PlacedTags, .. combs.PlacedTags],
            [.. output.FailedCandidates, .. combs.FailedCandidates],
            skipped,
            output.SecondaryResults)
        {
            PipeCombDrawings = combs.Drawings,
            CollapsedPipeCandidateIds = combs.CollapsedCandidateIds,
        };
    }
}
