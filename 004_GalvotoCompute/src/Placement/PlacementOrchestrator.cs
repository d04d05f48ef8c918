/*
 * Assigns tag positions in two passes over one candidate list. The primary pass builds a spatial
 * index of element bodies, view obstacles and earlier tags, finds grid groups among air terminals,
 * and then places each candidate by trying its convention's zones in ranked order. Every committed
 * tag goes into the index, so later candidates avoid it. Candidates that share a host and use the
 * duct-inside zone are placed together, and any that fail fall back to the outside zones.
 * Candidates still unplaced are grouped by host for the secondary pass, which lays each group out
 * as one rigid block with a leader, using a second index seeded with the primary results.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Progress;
using System.Diagnostics;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Main coordinator for the tag placement algorithm.
/// Processes candidates from draw-first topological order and attempts to
/// find non-colliding positions for each tag.
/// </summary>
public sealed class PlacementOrchestrator
{
    /// <summary>
    /// Delivers placement decisions as soon as the primary pass commits them.
    /// Optional subscribers get live tag creation; the returned output remains complete.
    /// </summary>
    public Action<PlacedTag>? PrimaryPlaced { get; init; }

    /// <summary>
    /// Delivers finished secondary groups as each group finishes. Optional subscribers
    /// get live tag and route creation; the returned output contains the same results in order.
    /// </summary>
    public Action<SecondaryGroupPlacementResult>? SecondaryGroupPlaced { get; init; }

    /// <summary>
    /// Not null-checked; the collision detector, position finder, zone factory and thresholds such
    /// as the secondary leader first-leg length all read it.
    /// </summary>
    private readonly GlobalPlacementSettings _settings;
    /// <summary>
    /// Passed only to the duct-inside alignment pass that RunPlacementCore creates for each run.
    /// </summary>
    private readonly DuctInsideLayoutProfile _ductInsideLayout;
    /// <summary>
    /// Never null: the constructor falls back to OverflowVisualFrame.Drawing. Used for primary
    /// zones, orientation frames and the inside alignment pass.
    /// </summary>
    private readonly OverflowVisualFrame _overflowVisualFrame;
    /// <summary>
    /// Holds the constructor argument exactly as given, so it stays null when the caller passes
    /// none, unlike _overflowVisualFrame. Only the secondary legal-area search reads it.
    /// </summary>
    private readonly OverflowVisualFrame? _secondaryLeaderVisualFrame;

    /// <summary>
    /// Read once per secondary group when the rigid layout is built. It can be changed at
    /// initialization without touching the primary pass.
    /// </summary>
    public SecondaryGroupLayoutProfile SecondaryGroupLayout { get; init; } =
        SecondaryGroupLayoutProfile.Default1;

    /// <summary>
    /// Builds no indexes and keeps no per-run state, so one instance can run RunPlacement more than
    /// once. Each run builds fresh indexes and services.
    /// </summary>
    public PlacementOrchestrator(
        GlobalPlacementSettings settings,
        DuctInsideLayoutProfile ductInsideLayout,
        OverflowVisualFrame? overflowVisualFrame = null)
    {
        _settings = settings;
        // ductInsideLayout is the only argument rejected when null; settings is stored as given.
        _ductInsideLayout = ductInsideLayout ?? throw new ArgumentNullException(nameof(ductInsideLayout));
        // The primary frame gets a default so that zone and orientation code always has a frame to
        // work with.
        _overflowVisualFrame = overflowVisualFrame ?? OverflowVisualFrame.Drawing;
        // The raw argument is kept apart from the defaulted one, so the secondary search can tell
        // an explicit frame from none.
        _secondaryLeaderVisualFrame = overflowVisualFrame;
    }

    /// <summary>
    /// Runs the full placement pass.
    /// </summary>
    /// <param name="candidates">Candidates in draw-first topological order.</param>
    /// <param name="allElements">All model elements as placement geometry.</param>
    /// <param name="cropBoundary">View crop boundary for tags.</param>
    public PlacementOrchestratorOutput RunPlacement(
        IReadOnlyList<PlacementCandidate> candidates,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        Rect2D cropBoundary)
    {
        // Every public overload funnels into RunPlacementCore with no forced secondary host.
        // Rect2D boundaries are wrapped with PlacementCropBoundary.FromRect first.
        return RunPlacement(
            candidates,
            allElements,
            preExistingTagObstacles,
            viewObstacles: null,
            PlacementCropBoundary.FromRect(cropBoundary),
            debugDraw: null);
    }

    /// <inheritdoc cref="RunPlacement(IReadOnlyList{PlacementCandidate}, IReadOnlyList{ElementPlacementGeometry}, Rect2D)"/>
    public PlacementOrchestratorOutput RunPlacement(
        IReadOnlyList<PlacementCandidate> candidates,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        Rect2D cropBoundary)
    {
        // Same path as above, with neither pre-existing tags nor view obstacles seeded into the
        // index.
        return RunPlacement(
            candidates,
            allElements,
            preExistingTagObstacles: null,
            viewObstacles: null,
            PlacementCropBoundary.FromRect(cropBoundary),
            debugDraw: null);
    }

    /// <inheritdoc cref="RunPlacement(IReadOnlyList{PlacementCandidate}, IReadOnlyList{ElementPlacementGeometry}, Rect2D)"/>
    public PlacementOrchestratorOutput RunPlacement(
        IReadOnlyList<PlacementCandidate> candidates,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        IReadOnlyList<RawViewObstacle>? viewObstacles,
        Rect2D cropBoundary,
        DebugDrawCallback? debugDraw)
    {
        // Adds view obstacles and a debug-draw callback, but still takes a rectangular crop.
        return RunPlacement(
            candidates,
            allElements,
            preExistingTagObstacles,
            viewObstacles,
            PlacementCropBoundary.FromRect(cropBoundary),
            debugDraw);
    }

    /// <summary>
    /// Runs placement with a model-coordinate crop boundary. Tags may
    /// temporarily leave this boundary; final outward tags are clipped or
    /// hidden by Revit after the drawing commands are submitted.
    /// </summary>
    public PlacementOrchestratorOutput RunPlacement(
        IReadOnlyList<PlacementCandidate> candidates,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        IReadOnlyList<RawViewObstacle>? viewObstacles,
        PlacementCropBoundary cropBoundary,
        DebugDrawCallback? debugDraw)
    {
        // Passing null for the forced host leaves the secondary pass to work only on real primary
        // failures.
        return RunPlacementCore(
            candidates,
            allElements,
            preExistingTagObstacles,
            viewObstacles,
            cropBoundary,
            debugDraw,
            forcedSecondaryElementId: null);
    }

    /// <summary>
    /// Runs the normal pipeline, but after the primary loop it moves every candidate of one host
    /// into the failure list. The secondary pass then always sees that host, even if the primary
    /// pass placed it. No debug drawing is wired in.
    /// </summary>
    public PlacementOrchestratorOutput RunPlacementForSecondaryDiagnostics(
        IReadOnlyList<PlacementCandidate> candidates,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        IReadOnlyList<RawViewObstacle>? viewObstacles,
        PlacementCropBoundary cropBoundary,
        ElementKey forcedSecondaryElementId)
    {
        // The forced host is handled inside RunPlacementCore between the primary loop and the
        // secondary pass, so all other candidates are placed as usual.
        return RunPlacementCore(
            candidates,
            allElements,
            preExistingTagObstacles,
            viewObstacles,
            cropBoundary,
            debugDraw: null,
            forcedSecondaryElementId);
    }

    /// <summary>
    /// Runs six stages in a fixed order: index, grid detection, services, primary loop, optional
    /// forced host, then secondary pass. Later stages depend on state left by earlier ones. The
    /// local function PlaceCandidate mutates placedTags, failedCandidates and primaryOrientations
    /// through its closure.
    /// </summary>
    private PlacementOrchestratorOutput RunPlacementCore(
        IReadOnlyList<PlacementCandidate> candidates,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        IReadOnlyList<RawViewObstacle>? viewObstacles,
        PlacementCropBoundary cropBoundary,
        DebugDrawCallback? debugDraw,
        ElementKey? forcedSecondaryElementId)
    {
        // ── 1. Build spatial index ────────────────────────────────────
        SpatialIndex spatialIndex;
        Dictionary<ElementKey, ElementGroup> hostGroupsByElementId;
        // The timing scope only measures; the index and host-group map built inside it are used
        // for the rest of the run.
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.orchestrator.index-and-seeding"))
        {
            // Element bodies go in first, then view obstacles, then earlier tags. All three become
            // hard obstacles for the collision detector built further down.
            spatialIndex = BuildSpatialIndex(allElements);
            // Null viewObstacles are passed straight through to the seeder.
            ViewObstacleIndexSeeder.SeedAll(spatialIndex, viewObstacles);
            // Already-placed Primary tags from previous runs become hard
            // obstacles for the new pass (MEP-style leader crossing checks
            // need their footprint and leader polyline visible to the
            // collision detector).
            hostGroupsByElementId = BuildHostGroupIndex(allElements);
            // Host groups come from this run's elements; an obstacle whose host is not among them
            // is treated as a generic model.
            SeedPreExistingTags(spatialIndex, preExistingTagObstacles, hostGroupsByElementId);
        }
        // Records the element geometry and resulting index under the "primary" label, next to the
        // "secondary" snapshot written later.
        PlacementGeometrySourceDiagnostics.WriteGeometryAndIndex(
            "primary",
            allElements,
            spatialIndex);

        // ── 2. Detect grid patterns in air terminals ─────────────────
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.orchestrator.grid-detection"))
        {
            // When detection is off, the map stays empty, so no candidate gets a grid-assigned
            // direction and UpdateGridGroup does nothing.
            if (_settings.EnableGridPatternDetection)
            {
                // Only elements whose group is AirTerminal are handed to the detector, so grid
                // groups can only contain air terminals.
                var airTerminals = SelectAirTerminals(allElements);
                var detector = new GridPatternDetector();
                gridGroups = detector.DetectGridGroups(airTerminals);
            }
            else
            {
                // A fresh empty dictionary keeps the later lookups valid without any null checks.
                gridGroups = new Dictionary<ElementKey, GridGroup>();
            }
        }

        // ── 3. Set up placement services ──────────────────────────────
        CollisionDetector collisionDetector;
        PositionFinder positionFinder;
        ZoneFactory zoneFactory;
        ZoneOccupancyEvaluator zoneOccupancyEvaluator;
        CandidateOrderer candidateOrderer;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.orchestrator.service-setup"))
        {
            // The detector holds the same spatialIndex instance that committed tags are inserted
            // into. Each commit is therefore visible to every later collision query in this run.
            collisionDetector = new CollisionDetector(
                spatialIndex,
                _settings,
                cropBoundary,
                debugDraw);

            // The position finder gets the grid-group dictionary that UpdateGridGroup later
            // mutates, plus the collision detector built just above.
            positionFinder = new PositionFinder(
                _settings,
                collisionDetector,
                _overflowVisualFrame,
                gridGroups,
                ReaderGroups.RivalIndex(allElements));

            // The zone factory shares the defaulted overflow frame and the same grid-group
            // dictionary as the position finder.
            zoneFactory = new ZoneFactory(_settings, gridGroups, _overflowVisualFrame);
            // The occupancy evaluator reads the primary spatial index. BuildEligibleZones uses its
            // verdict to drop zones that are too full to search.
            zoneOccupancyEvaluator = new ZoneOccupancyEvaluator(spatialIndex, 50d);
            candidateOrderer = new CandidateOrderer();
        }

        // Indices are taken from the caller's order before reordering, and duplicate candidate IDs
        // throw here. The secondary pass uses these indices to restore draw-first order.
        var sourceCandidateIndices = CaptureSourceCandidateIndices(candidates);
        IReadOnlyList<PlacementCandidate> orderedCandidates;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.orchestrator.candidate-ordering"))
        {
            // The primary loop walks this reordered list, not the caller's order.
            orderedCandidates = candidateOrderer.Order(candidates);
        }

        // ── 4. Process candidates in order ────────────────────────────
        var placedTags = new List<PlacedTag>(orderedCandidates.Count);
        // Collects every candidate that finds no zone in any pass. ForceHostIntoSecondary may add
        // to it, and the secondary pass removes the ones it recovers.
        var failedCandidates = new List<PlacementCandidate>();
        // Keyed by CandidateId. It holds the first resolved frame from each candidate's most
        // recent primary attempt, whether it failed or not, so the secondary pass can reuse it.
        var primaryOrientations = new Dictionary<string, SecondaryMemberOrientation>(StringComparer.Ordinal);
        // One alignment pass serves the whole loop and shares the primary spatial index with the
        // zone search.
        var ductInsideAlignmentPass = new DuctInsideTagAlignmentPass(
            _settings,
            spatialIndex,
            _overflowVisualFrame,
            cropBoundary,
            _ductInsideLayout);
        // Starts progress with one unit per ordered candidate. The loop below reports each
        // candidate once, on whichever branch handles it.
        AutoTagLiveProgress.BeginPrimaryPlacement(orderedCandidates.Count);

        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.orchestrator.primary-main-loop"))
        {
            var candidateIndex = 0;
            // A while loop is used because the inside branch moves candidateIndex across a whole
            // run of same-host candidates in one step.
            while (candidateIndex < orderedCandidates.Count)
            {
                var candidate = orderedCandidates[candidateIndex];
                // Candidates whose convention has no duct-inside zone are placed one at a time
                // through the normal zone search.
                if (!candidate.Convention.Zones.Any(zone => zone.Type == ZoneTypeName.DuctInsideZone))
                {
                    // Progress is reported before the work, so the unit counts even if the search
                    // throws.
                    AutoTagLiveProgress.ReportUnitDone();
                    PlaceCandidate(candidate, skipDuctInsideZone: false);
                    candidateIndex++;
                    continue;
                }

                // BracketPairTogether link tags share a host. Keep every
                // inside candidate for that host together so one member frame
                // cannot block and interleave with the rest of the pair.
                var groupStart = candidateIndex;
                // Every consecutive candidate with the same ElementId joins the group, even one
                // whose own convention lists no inside zone. The scan stops at the first different
                // host.
                while (candidateIndex < orderedCandidates.Count
                    && orderedCandidates[candidateIndex].ElementId == candidate.ElementId)
                {
                    candidateIndex++;
                }

                // Copies the run [groupStart, candidateIndex) so the alignment pass gets just this
                // host's members. For example, with indices 3 to 5 sharing a host, Skip(3).Take(3)
                // is passed.
                var insideCandidates = orderedCandidates
                    .Skip(groupStart)
                    .Take(candidateIndex - groupStart)
                    .ToList();
                // Cancellation is checked once per inside group here. Single candidates are
                // checked inside each orientation pass instead.
                AutoTagLiveProgress.ThrowIfCancelRequested();
                DuctInsidePlacementResult insideResult;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.inside.place-host"))
                {
                    // Returns tags placed together for the host plus the candidates it could not
                    // fit. The failed ones are retried outside below.
                    insideResult = ductInsideAlignmentPass.PlaceHost(insideCandidates);
                }

                // Inside tags are added to the output in the order the alignment pass returns
                // them, and reported live right after.
                placedTags.AddRange(insideResult.PlacedTags);
                if (PrimaryPlaced is not null)
                {
                    foreach (var placedTag in insideResult.PlacedTags)
                    {
                        PrimaryPlaced(placedTag);
                    }
                }

                // One progress unit for each placed member. Failed members report theirs in the
                // retry loop, so the group adds up to its size.
                for (var placedIndex = 0; placedIndex < insideResult.PlacedTags.Count; placedIndex++)
                {
                    AutoTagLiveProgress.ReportUnitDone();
                }

                // Shared across this host's failed members. The first retry ranks zones itself,
                // and later ones reuse the order it produced.
                IReadOnlyList<ZoneTypeName>? triedZoneOrder = null;
                foreach (var failedCandidate in insideResult.FailedCandidates)
                {
                    AutoTagLiveProgress.ReportUnitDone();
                    // skipDuctInsideZone is true, so every orientation pass leaves out the inside
                    // zone that already failed for this host.
                    var attempt = PlaceCandidate(
                        failedCandidate,
                        skipDuctInsideZone: true,
                        zoneOrder: triedZoneOrder);
                    // After a success, the winning zone type moves to the front. For example, with
                    // order [Top, Right, Bottom] and a tag placed in Right, the next member tries
                    // [Right, Top, Bottom]. After a failure, the same order is passed on.
                    triedZoneOrder = attempt.Succeeded
                        ? new[] { attempt.PlacedTag!.PlacedInZone }
                            .Concat(attempt.ZoneOrder.Where(type => type != attempt.PlacedTag.PlacedInZone))
                            .ToList()
                        : attempt.ZoneOrder;
                }
            }
        }

        // Runs after all primary placement is done, so the host's tags are taken back out of a
        // finished index and result list.
        if (forcedSecondaryElementId is not null)
        {
            ForceHostIntoSecondary(
                orderedCandidates,
                failedCandidates,
                placedTags,
                spatialIndex,
                forcedSecondaryElementId.Value);
        }

        // ── 5. Secondary pass ─────────────────────────────────────────
        IReadOnlyList<SecondaryGroupPlacementResult> secondaryResults;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.orchestrator.secondary-pass"))
        {
            // The secondary pass needs the zone services and grid groups to rebuild orientations,
            // and primaryOrientations to reuse primary frames.
            secondaryResults = ProcessSecondaryFailures(
                failedCandidates,
                placedTags,
                allElements,
                preExistingTagObstacles,
                viewObstacles,
                cropBoundary,
                zoneFactory,
                zoneOccupancyEvaluator,
                gridGroups,
                primaryOrientations,
                sourceCandidateIndices);
        }

        // ── 6. Return results ─────────────────────────────────────────
        return new PlacementOrchestratorOutput(placedTags, failedCandidates, secondaryResults);

        // A local function, so it can write to placedTags, failedCandidates and
        // primaryOrientations without passing them around. Only a success adds to placedTags and
        // updates grid groups.
        CandidatePlacementAttempt PlaceCandidate(
            PlacementCandidate candidate,
            bool skipDuctInsideZone,
            IReadOnlyList<ZoneTypeName>? zoneOrder = null)
        {
            CandidatePlacementAttempt attempt;
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming(skipDuctInsideZone
                ? "placement.primary.zones.total.duct-outside"
                : "placement.primary.zones.total.other"))
            {
                attempt = TryPlaceCandidate(
                    candidate,
                    zoneFactory,
                    positionFinder,
                    spatialIndex,
                    zoneOccupancyEvaluator,
                    gridGroups,
                    skipDuctInsideZone,
                    zoneOrder);
            }

            // A failed attempt still records the first frame it resolved, if any. The secondary
            // pass can then lay out the member with that orientation.
            if (attempt.AttemptedOrientation is not null)
            {
                // The indexer overwrites, so when a host's inside-group member is retried, the
                // later attempt's frame replaces any earlier one.
                primaryOrientations[candidate.CandidateId] = attempt.AttemptedOrientation;
            }

            // A failed candidate is queued for the secondary pass and returned so the caller can
            // pass on its zone order.
            if (!attempt.Succeeded)
            {
                failedCandidates.Add(candidate);
                return attempt;
            }

            // The tag is already in the spatial index (TryPlaceCandidateInPass inserts it on
            // commit). Here it only joins the output and is reported live.
            placedTags.Add(attempt.PlacedTag!);
            PrimaryPlaced?.Invoke(attempt.PlacedTag!);
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.update-grid-group"))
            {
                // Runs after commit, so the first placed member of a grid group fixes the group's
                // direction for the members that follow.
                UpdateGridGroup(gridGroups, candidate, attempt.Result!);
            }

            return attempt;
        }
    }

    /// <summary>
    /// Removes the host's primary tags from both the index and placedTags, then adds each host
    /// candidate to the failures if not already there. For example, with three host candidates, two
    /// placed and one failed, two tags are removed and two failures are added.
    /// </summary>
    private static void ForceHostIntoSecondary(
        IReadOnlyList<PlacementCandidate> allCandidates,
        List<PlacementCandidate> failedCandidates,
        List<PlacedTag> placedTags,
        SpatialIndex spatialIndex,
        ElementKey hostElementId)
    {
        // Takes candidates from the full ordered list, not only the failures, so placed members
        // are forced too.
        var hostCandidates = allCandidates
            .Where(candidate => candidate.ElementId == hostElementId)
            .ToList();
        // An unknown host only writes a diagnostic line; nothing is changed.
        if (hostCandidates.Count == 0)
        {
            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => $"FORCE host={hostElementId} outcome=no-placement-candidates");
            return;
        }

        // The matching tags are collected first so each one can be removed from the spatial index
        // before the list is filtered.
        var removedPrimaryTags = placedTags
            .Where(tag => tag.ElementId == hostElementId)
            .ToList();
        foreach (var tag in removedPrimaryTags)
        {
            spatialIndex.RemoveTag(tag);
        }

        // The same predicate is used for both, so the index and the list drop the same tags.
        placedTags.RemoveAll(tag => tag.ElementId == hostElementId);
        // The set is built from the existing failures, so candidates that had already failed are
        // not added twice.
        var failedIds = failedCandidates
            .Select(candidate => candidate.CandidateId)
            .ToHashSet(StringComparer.Ordinal);
        var addedFailed = 0;
        foreach (var candidate in hostCandidates)
        {
            // HashSet.Add returns false for an ID that is already present; only new IDs are added
            // and counted.
            if (failedIds.Add(candidate.CandidateId))
            {
                failedCandidates.Add(candidate);
                addedFailed++;
            }
        }

        // The message is built lazily, so the candidate ID join only runs if diagnostics are on.
        SecondaryPlacementDiagnosticsLogger.WriteLazy(
            () => $"FORCE host={hostElementId} candidates={hostCandidates.Count} " +
                $"removedPrimaryTags={removedPrimaryTags.Count} addedFailures={addedFailed} " +
                $"candidateIds=[{string.Join(",", hostCandidates.Select(candidate => candidate.CandidateId))}]");
    }

    /// <summary>
    /// Places the failed candidates host group by host group, in draw-first order. Each group moves
    /// through axes, orientations, rigid layout, free centre space, leader edges, legal-area search
    /// and solver. Recovered candidates are removed from failedCandidates in place, and the
    /// successful group results are returned in processing order.
    /// </summary>
    private IReadOnlyList<SecondaryGroupPlacementResult> ProcessSecondaryFailures(
        List<PlacementCandidate> failedCandidates,
        List<PlacedTag> placedTags,
        IReadOnlyList<ElementPlacementGeometry> allElements,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        IReadOnlyList<RawViewObstacle>? viewObstacles,
        PlacementCropBoundary cropBoundary,
        ZoneFactory zoneFactory,
        ZoneOccupancyEvaluator zoneOccupancyEvaluator,
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups,
        IReadOnlyDictionary<string, SecondaryMemberOrientation> primaryOrientations,
        IReadOnlyDictionary<string, int> sourceCandidateIndices)
    {
        // With nothing to recover, no secondary index is built and an empty array is returned.
        if (failedCandidates.Count == 0)
        {
            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => "SECONDARY_PASS skipped reason=no-failed-candidates");
            return Array.Empty<SecondaryGroupPlacementResult>();
        }

        Dictionary<ElementKey, ElementGroup> hostGroupsByElementId;
        using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.pass.host-group-index"))
        {
            // Built again from allElements. It matches the map built in the primary stage, because
            // both come from the same list.
            hostGroupsByElementId = BuildHostGroupIndex(allElements);
        }

        SpatialIndex secondaryIndex;
        int seededPreExistingCount;
        using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.pass.index-and-seeding"))
        {
            // A separate index from SecondarySpatialIndexBuilder. Secondary collision queries do
            // not use the primary index built by BuildSpatialIndex.
            secondaryIndex = SecondarySpatialIndexBuilder.Build(allElements);
            ViewObstacleIndexSeeder.SeedAll(secondaryIndex, viewObstacles);
            // The count is kept only for the SECONDARY_PASS_START diagnostic line.
            seededPreExistingCount = SeedPreExistingTags(
                secondaryIndex,
                preExistingTagObstacles,
                hostGroupsByElementId);

            // Primary results must be searchable while secondary groups are processed.
            foreach (var placedTag in placedTags)
            {
                // Includes inside-aligned tags and normal primary tags. Tags removed by
                // ForceHostIntoSecondary are no longer in placedTags, so they are not inserted.
                secondaryIndex.InsertTag(placedTag);
            }
        }
        // A snapshot of the seeded index, taken before any secondary group adds its tags.
        PlacementGeometrySourceDiagnostics.WriteIndex("secondary", secondaryIndex);

        // Secondary groups must keep the same draw-first order as primary
        // tags, including unrelated groups interleaved in one AutoTag run.
        var orderedFailedCandidates = failedCandidates
            .OrderBy(candidate => sourceCandidateIndices.TryGetValue(candidate.CandidateId, out var index)
                ? index
                : int.MaxValue)
            .ThenBy(candidate => candidate.CandidateId, StringComparer.Ordinal)
            .ToList();

        // Groups are formed from the sorted list, so the order of groups follows the position of
        // their members in the caller's original list.
        var groups = SecondaryCandidateGrouper.GroupByHost(orderedFailedCandidates);
        SecondaryPlacementDiagnosticsLogger.WriteLazy(
            () => $"SECONDARY_PASS_START failedCandidates={failedCandidates.Count} groups={groups.Count} " +
                $"modelElements={allElements.Count} secondaryIndexUniqueEntries={secondaryIndex.GetUniqueEntries().Count} " +
                $"preExistingSeeded={seededPreExistingCount}");
        // Recovered candidates are collected and only removed after the loop, so failedCandidates
        // keeps its contents while groups are being processed.
        var recovered = new HashSet<PlacementCandidate>();
        var successes = new List<SecondaryGroupPlacementResult>();
        AutoTagLiveProgress.BeginSecondaryPass(groups.Count);
        // One buffer set is reused by every group's legal-area search in this pass.
        var searchBuffers = new SecondarySearchBuffers();

        // Only appears in the SECONDARY_GROUP diagnostic line. The search receives its own time
        // limit as a literal argument.
        const int groupTimeLimitMs = 5000;

        // Groups run one at a time, and each success is inserted into secondaryIndex before the
        // next group is searched.
        foreach (var group in groups)
        {
            AutoTagLiveProgress.ThrowIfCancelRequested();
            AutoTagLiveProgress.ReportGroupStarted();
            // A group goes ahead only if every member is still in failedCandidates; otherwise it
            // is skipped without a result.
            if (!group.Candidates.All(failedCandidates.Contains)) continue;
            // The first member's geometry stands for the host of the whole group.
            var hostGeometry = group.Candidates[0].Geometry;
            // Measures the whole group, including a contract failure, for the diagnostic lines
            // after the try block.
            var groupStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Both timing scopes are using declarations, so they close at the end of each
            // iteration, including when the loop continues early.
            using var groupDiagnostics = SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.total");
            using var _ = AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.total");
            SecondaryPlacementDiagnosticsLogger.IncrementCounter("secondary.groups");
            SecondaryPlacementDiagnosticsLogger.IncrementCounter(
                "secondary.group.members",
                group.Candidates.Count);
            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => $"GROUP_START host={group.HostElementId} members={group.Candidates.Count} " +
                    $"candidateIds=[{string.Join(",", group.CandidateIds)}] " +
                    $"hostBounds={hostGeometry.BoundingBox} " +
                    $"preciseObbs={hostGeometry.FootprintOBBs?.Count ?? 0} " +
                    $"precisePolygons={hostGeometry.FootprintPolygons?.Count ?? 0} " +
                    $"leaderShoulderMm={_settings.SecondaryLeaderMinimumFirstLegMm:F1}");

            var legalSearchMs = 0.0;
            var solverMs = 0.0;
            var searchTimedOut = false;
            OBB? searchHostRectangle = null;
            int centerSpaceSources = 0, centerSpacePolygons = 0, centerSpaceUnionRings = 0, centerSpaceRegions = 0;
            // Assigned on every path: by the solver in the try block or by CreateFailure in the
            // catch.
            SecondaryGroupPlacementResult result;
            // Only SecondaryPlacementContractException is caught and turned into a failed group.
            // Any other exception leaves the pass.
            try
            {
                Vector2D elementAxisX;
                Vector2D elementAxisY;
                // The host's local axes orient both the rigid layout and the measurements of how
                // far a group sits beyond its host.
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.resolve-axes"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.resolve-axes"))
                {
                    (elementAxisX, elementAxisY) = TagPlacementGeometryFactory.ResolveElementAxes(hostGeometry);
                }

                IReadOnlyList<SecondaryMemberOrientation> orientations;
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.orientations"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.orientations"))
                {
                    // Chooses each member's orientation before layout: a primary frame where one
                    // can be reused, otherwise one resolved again.
                    orientations = BuildSecondaryMemberOrientations(
                        group,
                        zoneFactory,
                        zoneOccupancyEvaluator,
                        gridGroups,
                        primaryOrientations);
                }
                SecondaryRigidLayout layout;
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.rigid-layout"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.rigid-layout"))
                {
                    // Packs the members into one rigid block along the host axes, spaced by the
                    // intra-tag padding from settings.
                    layout = SecondaryRigidLayoutBuilder.Build(
                        group,
                        orientations,
                        _settings.IntraTagPaddingMm,
                        elementAxisX,
                        elementAxisY,
                        SecondaryGroupLayout);
                }
                SecondaryCenterSpaceModel model;
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.center-space"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.center-space"))
                {
                    // Builds the free centre space for the block around the host, using the
                    // secondary index and the crop boundary.
                    model = SecondaryCenterSpaceBuilder.Build(
                        layout,
                        hostGeometry,
                        secondaryIndex,
                        cropBoundary,
                        _settings);
                    // Kept outside the try block so that FormatMaxDistanceBeyondHost can measure
                    // against it; it stays null if an earlier step throws.
                    searchHostRectangle = model.HostInnerRectangle;
                    // These counts are only worked out when performance diagnostics are on;
                    // otherwise they stay zero in the log line.
                    if (AutoTagPerformanceDiagnosticsLogger.Enabled)
                    {
                        centerSpaceSources = model.SourceForbiddenSpaces.Count;
                        centerSpacePolygons = model.OriginalForbiddenPolygons.Count;
                        centerSpaceUnionRings = model.SourceForbiddenSpaces.Sum(source => source.UnionRings.Count);
                        centerSpaceRegions = model.Regions.Count(region => !region.IsEmpty);
                    }
                }

                PlacementGeometrySourceDiagnostics.WriteSecondarySources(group.HostElementId, model);

                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"CENTER_SPACE host={group.HostElementId} layoutMembers={layout.Members.Count} " +
                        $"hostInner={model.HostInnerRectangle} " +
                        $"regionsNonEmpty={model.Regions.Count(region => !region.IsEmpty)} " +
                        $"originalPolygons={model.OriginalForbiddenPolygons.Count} " +
                        $"sourceSpaces={model.SourceForbiddenSpaces.Count} " +
                        $"unionRings={model.SourceForbiddenSpaces.Sum(source => source.UnionRings.Count)} " +
                        $"crop={(model.CropBoundary.IsUncropped ? "uncropped" : "cropped")}");
                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"CENTER_SPACE_LIMITS host={group.HostElementId} " +
                        $"group={layout.RelativeGroupBounds.ExactBox.ExtentX * 2d:F0}x{layout.RelativeGroupBounds.ExactBox.ExtentY * 2d:F0} " +
                        $"cropLoops={model.CropBoundary.Loops.Count} " +
                        $"crop=[{string.Join(" ", model.CropBoundary.Polygon.Select(point => $"({point.X:F0},{point.Y:F0})"))}] " +
                        $"legalCenterCrop=[{(model.LegalCenterCropPolygon is null ? "uncropped" : string.Join(" ", model.LegalCenterCropPolygon.Select(point => $"({point.X:F0},{point.Y:F0})")))}] " +
                        $"hostLimits={model.LegalCenterHostLimits} " +
                        $"regions=[{string.Join(" ", model.Regions.Select(region => $"{region.Side}:{region.BoundaryPolygon.Count}"))}]");

                IReadOnlyList<SafeEdge> safeEdges;
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.safe-edges"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.safe-edges"))
                {
                    // Works out the host edges the leader may attach to.
                    safeEdges = SafeEdgeCalculator.CalculateSafeEdges(hostGeometry, _settings);
                    // A list pattern that matches a group of exactly one candidate. Only a lone
                    // elbow-extension candidate has its edges narrowed.
                    if (group.Candidates is [var singleCandidate]
                        && SecondaryCandidateGrouper.IsElbowExtension(singleCandidate))
                    {
                        // Narrows the edge list to those allowed for this extension candidate
                        // before the search uses it.
                        safeEdges = ExtensionLeaderEdges.Restrict(safeEdges, singleCandidate);
                    }
                }

                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"SAFE_EDGES host={group.HostElementId} count={safeEdges.Count}");
                // A stopwatch is only created when performance diagnostics are on. Otherwise
                // legalSearchMs stays 0.0.
                var legalSearchStopwatch = AutoTagPerformanceDiagnosticsLogger.Enabled ? Stopwatch.StartNew() : null;
                SecondaryLegalAreaSearchResult search;
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.legal-search"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.legal-search"))
                {
                    // The search streams areas with a 5000 ms limit. It receives the raw secondary
                    // leader frame (possibly null) and the leader attachment sides from settings.
                    search = SecondaryLegalAreaFinder.FindForPlacementLazy(
                        model,
                        safeEdges,
                        _settings.SecondaryLeaderMinimumFirstLegMm,
                        _secondaryLeaderVisualFrame,
                        _settings.LeaderAttachmentSides,
                        streamedSearchTimeLimitMs: 5000,
                        searchBuffers);
                }
                // The null-conditional Stop and the separate null test keep the timing optional
                // without branching the search call itself.
                legalSearchStopwatch?.Stop();
                if (legalSearchStopwatch is not null) legalSearchMs = legalSearchStopwatch.Elapsed.TotalMilliseconds;
                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"SEARCH_RESULT host={group.HostElementId} events={search.SweepEvents.Count} " +
                        $"slabs={search.Slabs.Count} legalAreas={search.LegalAreas.Count} " +
                        $"candidateCenters={search.CandidateCenters.Count} " +
                        $"lazyAreas={search.AreaStream is not null}");
                var solverStopwatch = AutoTagPerformanceDiagnosticsLogger.Enabled ? Stopwatch.StartNew() : null;
                using (SecondaryPlacementDiagnosticsLogger.BeginTiming("secondary.group.solver"))
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.secondary.group.solver"))
                {
                    // The solver receives the same edge list as the search, and the secondary
                    // index now holds every earlier group's tags.
                    result = SecondaryPlacementSolver.Solve(
                        search,
                        secondaryIndex,
                        _settings,
                        cropBoundary,
                        safeEdges);
                }
                solverStopwatch?.Stop();
                if (solverStopwatch is not null) solverMs = solverStopwatch.Elapsed.TotalMilliseconds;
                // Only lazy searches report statistics; searchTimedOut stays false for any other
                // kind of search.
                if (search.LazyStats is { } lazyStats)
                {
                    searchTimedOut = lazyStats.TimedOut;
                    SecondaryPlacementDiagnosticsLogger.WriteLazy(
                        () => $"SEARCH_RESULT_LAZY host={group.HostElementId} " +
                            $"regions={lazyStats.RegionsVisited} events={lazyStats.SweepEvents} " +
                            $"slabs={lazyStats.Slabs} legalAreas={lazyStats.LegalAreas} " +
                            $"skippedRegions={lazyStats.RegionsSkippedByBound} " +
                            $"stoppedRegions={lazyStats.StoppedRegions} timedOut={lazyStats.TimedOut}");
                }
            }
            catch (SecondaryPlacementContractException ex)
            {
                // The group becomes an ordinary failure, so it takes the same failure logging and
                // continue path below.
                result = SecondaryGroupPlacementResult.CreateFailure(group);
                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"GROUP_CONTRACT_FAILURE host={group.HostElementId} members={group.Candidates.Count} " +
                        $"step={ex.Step} error={DescribeContractFailure(ex)}");
            }
            // Stopped before the diagnostics so the elapsed time leaves out the logging work.
            groupStopwatch.Stop();
            AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
            {
                // Placement details are only built for successful groups, and only when the lazy
                // log actually runs.
                var placements = result.IsSuccess
                    ? string.Join(",", result.PlacedMembers.Select(placed =>
                        $"{placed.CandidateId}@({placed.AnchorPosition.X:F1},{placed.AnchorPosition.Y:F1})/" +
                        $"hostDistance={(placed.AnchorPosition - hostGeometry.Center).Length:F1}"))
                    : string.Empty;
                return $"SECONDARY_GROUP host={group.HostElementId} members={group.Candidates.Count} " +
                    $"success={result.IsSuccess} placedMembers={(result.IsSuccess ? result.PlacedMembers.Count : 0)} " +
                    $"elapsedMs={groupStopwatch.Elapsed.TotalMilliseconds:F1} " +
                    $"legalSearchMs={legalSearchMs:F1} solverMs={solverMs:F1} " +
                    $"searchTimedOut={searchTimedOut} " +
                    $"searchTimeLimitMs={groupTimeLimitMs:F0} " +
                    $"searchLimitMm={3000d:F0} " +
                    $"leaderLimitMm={3000d:F0} " +
                    $"tagClearTimeLimitMs={3000d:F0} " +
                    $"maxBeyondHostMm={FormatMaxDistanceBeyondHost(result, searchHostRectangle)} " +
                    $"centerSpaceSources={centerSpaceSources} centerSpacePolygons={centerSpacePolygons} " +
                    $"centerSpaceUnionRings={centerSpaceUnionRings} centerSpaceRegions={centerSpaceRegions} " +
                    $"leaderLengthMm={result.LeaderRoute?.TotalLengthMm ?? 0d:F1} " +
                    $"placements=[{placements}]";
            });
            // A failed group's members stay in failedCandidates and nothing is added to the index.
            if (!result.IsSuccess)
            {
                SecondaryPlacementDiagnosticsLogger.WriteLazy(
                    () => $"GROUP_RESULT host={group.HostElementId} success=false " +
                        $"members={group.Candidates.Count} elapsedMs={groupStopwatch.Elapsed.TotalMilliseconds:F1}");
                PlacementTraceLogger.SecondaryGroupFailed(
                    group.HostElementId,
                    group.Candidates.Count,
                    "no accepted secondary layout");
                // Skips the index insert, the recovered set and the callback for this group.
                continue;
            }

            SecondaryPlacementDiagnosticsLogger.WriteLazy(
                () => $"GROUP_RESULT host={group.HostElementId} success=true members={result.PlacedMembers.Count} " +
                    $"owner={result.LeaderOwner.OwnerCandidateId} leaderLengthMm={result.LeaderRoute.TotalLengthMm:F1} " +
                    $"route={(result.LeaderRoute.IsStraight ? "straight" : "elbow")} " +
                    $"start={result.LeaderRoute.StartPoint} " +
                    $"elbow={result.LeaderRoute.ElbowPoint?.ToString() ?? "-"} " +
                    $"end={result.LeaderRoute.EndPoint} " +
                    $"intersections={result.LeaderIntersections.Count} " +
                    $"elapsedMs={groupStopwatch.Elapsed.TotalMilliseconds:F1}");

            // Each placed member goes into the secondary index so later groups treat it as an
            // obstacle.
            foreach (var placed in result.PlacedMembers)
            {
                PlacementTraceLogger.SecondaryPlacedMember(group.HostElementId, placed);
                // The primary spatial index is not updated here; only the secondary index gets
                // these tags.
                secondaryIndex.InsertTag(placed);
            }

            // All members count as recovered together, because the result covers the whole group.
            foreach (var candidate in group.Candidates)
            {
                recovered.Add(candidate);
            }

            successes.Add(result);
            SecondaryGroupPlaced?.Invoke(result);
        }

        // Removes every recovered candidate; what is left is the final list of unplaced candidates
        // returned by RunPlacementCore.
        failedCandidates.RemoveAll(recovered.Contains);
        SecondaryPlacementDiagnosticsLogger.WriteLazy(
            () => $"SECONDARY_PASS_RESULT groups={groups.Count} recovered={recovered.Count} " +
                $"remainingFailed={failedCandidates.Count} successes={successes.Count}");
        // Only successful groups are returned; failures show up only as candidates left in
        // failedCandidates.
        return successes;
    }

    /// <summary>
    /// Measures the farthest any placed footprint corner reaches past the host rectangle, along the
    /// host's own axes, for logging. Corners inside give negative excess, and the starting value of
    /// zero keeps the result at or above 0.
    /// </summary>
    private static string FormatMaxDistanceBeyondHost(
        SecondaryGroupPlacementResult result,
        OBB? hostRectangle)
    {
        // Returns "n/a" for a failed group, or when no host rectangle was captured because an
        // earlier step threw.
        if (!result.IsSuccess || hostRectangle is not { } host)
        {
            return "n/a";
        }

        // The maximum starts at zero, so a group lying fully inside its host reports 0.0.
        var maximum = 0.0;
        foreach (var placed in result.PlacedMembers)
        {
            foreach (var corner in placed.Footprint.Corners)
            {
                // Works in the host's frame: the offset from the centre is projected onto each
                // host axis.
                var offset = corner - host.Center;
                // The projection's absolute value minus the half extent is the excess on that
                // axis. For example, with extents 100 by 50, a corner at local (130, 20) gives 30
                // on X and -30 on Y.
                var outsideX = System.Math.Abs(offset.DotProduct(host.AxisX)) - host.ExtentX;
                var outsideY = System.Math.Abs(offset.DotProduct(host.AxisY)) - host.ExtentY;
                // Keeps the larger axis excess for each corner, so the example corner contributes
                // 30.
                maximum = System.Math.Max(maximum, System.Math.Max(outsideX, outsideY));
            }
        }

        // The invariant culture keeps the decimal point the same whatever the machine's locale.
        return maximum.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds the inner exception message when there is one, since the contract exception may wrap
    /// the underlying cause.
    /// </summary>
    private static string DescribeContractFailure(SecondaryPlacementContractException ex)
    {
        var nested = ex.InnerException?.Message;
        return string.IsNullOrWhiteSpace(nested)
            ? ex.Message
            : $"{ex.Message} cause={nested}";
    }

    /// <summary>
    /// Returns one orientation per group member, in member order, matching the index positions of
    /// group.Candidates.
    /// </summary>
    private IReadOnlyList<SecondaryMemberOrientation> BuildSecondaryMemberOrientations(
        SecondaryCandidateGroup group,
        ZoneFactory zoneFactory,
        ZoneOccupancyEvaluator zoneOccupancyEvaluator,
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups,
        IReadOnlyDictionary<string, SecondaryMemberOrientation> primaryOrientations)
    {
        // An array the size of the group, filled by position, keeps orientations aligned with
        // candidates for the layout builder.
        var orientations = new SecondaryMemberOrientation[group.Candidates.Count];
        for (var index = 0; index < group.Candidates.Count; index++)
        {
            var candidate = group.Candidates[index];
            // The copy carries the secondary orientation pass. It is only used when the
            // orientation has to be resolved again.
            var secondaryCandidate = candidate with
            {
                OrientationPass = TagOrientationPlanner.SecondaryPass(
                    candidate.TagOrientationSetting)
            };

            // Automatic candidates never move to a new zone during Secondary.
            // Reusing the Primary winner preserves its approved orientation and
            // leader geometry.
            orientations[index] =
                candidate.TagOrientationSetting == InstanceTagOrientation.Default &&
                primaryOrientations.TryGetValue(candidate.CandidateId, out var primaryOrientation)
                    ? primaryOrientation
                    : ResolvePrimaryOrientationForSecondary(
                        secondaryCandidate,
                        zoneFactory,
                        zoneOccupancyEvaluator,
                        gridGroups);
        }

        return orientations;
    }

    private SecondaryMemberOrientation ResolvePrimaryOrientationForSecondary(
        PlacementCandidate candidate,
        ZoneFactory zoneFactory,
        ZoneOccupancyEvaluator zoneOccupancyEvaluator,
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups)
    {
        var eligibleZones = BuildEligibleZones(candidate, zoneFactory, zoneOccupancyEvaluator)
            .Where(entry => entry.Zone.TypeName != ZoneTypeName.DuctInsideZone)
            .ToList();
        var orderedZones = ZoneOrderingService.OrderZones(
            candidate,
            eligibleZones,
            new ZoneOrderingContext(
                ResolveGridAssignedDirection(gridGroups, candidate.ElementId)));

        // Takes the first ordered zone, if any; when every zone was dropped, the orientation is
        // built without a zone.
        var zone = orderedZones.Count > 0 ? orderedZones[0].Zone : null;
        if (zone is not null)
        {
            // Uses only the first frame the planner offers for that zone.
            var orientation = TagOrientationPlanner.FramesForZone(
                zone,
                candidate,
                _overflowVisualFrame,
                gridGroups)[0];
            // Builds the secondary orientation from the resolved zone frame, using the defaulted
            // overflow frame.
            return SecondaryAttemptedOrientation.FromResolved(
                candidate,
                zone,
                orientation,
                _overflowVisualFrame);
        }

        // With no zone, the planner gives a frame from the candidate alone, and rotation defaults
        // to zero.
        var resolved = TagOrientationPlanner.FrameWithoutZone(candidate, _overflowVisualFrame);
        var rotationRadians = 0.0;
        // Rotation comes from the axis only for axis-aligned orientations that carry an explicit
        // model axis; any other frame keeps 0.
        if (resolved.Orientation is TagOrientation.AlongPrimaryAxis
                or TagOrientation.AlongSecondaryAxis
            && resolved.ExplicitModelPrimaryAxis is { } explicitAxis)
        {
            // An axis of length up to 1e-9 is replaced by (1, 0), which gives a rotation of 0.
            var normalizedAxis = explicitAxis.Length > 1e-9
                ? explicitAxis.Normalize()
                : new Vector2D(1, 0);
            // Atan2 gives the axis angle in radians. For example, an axis of (0, 2) normalizes to
            // (0, 1), which gives π/2.
            rotationRadians = System.Math.Atan2(normalizedAxis.Y, normalizedAxis.X);
        }

        // The fifth argument is passed as false, and the readable-angle mode comes from the
        // candidate.
        return new SecondaryMemberOrientation(
            candidate.CandidateId,
            resolved.Orientation,
            rotationRadians,
            candidate.MeasurementRotationCorrectionRadians,
            false,
            TagOrientationPlanner.ReadableAngleMode(candidate));
    }

    /// <summary>
    /// Seeds already-placed Primary tags (from previous runs preserved as
    /// AutoTagExcluded) into the spatial index as hard obstacles for this
    /// pass. Skips obstacles with empty footprints.
    /// Returns the count actually seeded.
    /// </summary>
    public static int SeedPreExistingTags(
        SpatialIndex spatialIndex,
        IReadOnlyList<PreExistingTagObstacle>? preExistingTagObstacles,
        IReadOnlyDictionary<ElementKey, ElementGroup> hostGroupsByElementId)
    {
        // Null and empty lists both seed nothing and return 0.
        if (preExistingTagObstacles is null || preExistingTagObstacles.Count == 0)
        {
            return 0;
        }

        // Counts only obstacles actually inserted, which leaves out those skipped for empty
        // footprints.
        var seeded = 0;
        // Scoped to one call, so ID suffixes are unique only within this batch of obstacles.
        var seenCandidateKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var obstacle in preExistingTagObstacles)
        {
            // Skip degenerate footprints — cannot insert an empty rect.
            if (obstacle.TagRect.Width <= 0 || obstacle.TagRect.Height <= 0)
            {
                // Zero or negative width or height skips the obstacle.
                continue;
            }

            // Each obstacle is turned into a PlacedTag so the index can handle it like any
            // committed tag.
            var placed = BuildSeededTag(obstacle, hostGroupsByElementId, seenCandidateKeys);
            spatialIndex.InsertTag(placed);
            seeded++;
        }

        return seeded;
    }

    /// <summary>
    /// Wraps an existing tag as a placed tag that only blocks: its anchor is the rectangle centre,
    /// horizontal, rotation 0, layer 0, strict padding. It carries the existing tag's element ID
    /// and leader segments.
    /// </summary>
    private static PlacedTag BuildSeededTag(
        PreExistingTagObstacle obstacle,
        IReadOnlyDictionary<ElementKey, ElementGroup> hostGroupsByElementId,
        HashSet<string> seenCandidateKeys)
    {
        // Hosts that are not in the element list are treated as generic models.
        var hostGroup = hostGroupsByElementId.TryGetValue(obstacle.HostElementId, out var resolved)
            ? resolved
            : ElementGroup.GenericModel;

        // The obstacle's own footprint is kept as the seeded tag's footprint, rather than one
        // derived from the rectangle.
        var footprint = obstacle.Footprint;

        // CandidateId must be unique per (HostElementId, CandidateId) because
        // OccupiedCandidateIds is a HashSet<string>. Suffix if a previous
        // obstacle for the same host already used the same stem.
        var candidateIdStem = $"preexisting-{obstacle.TagElementId}";
        // Begins as the bare stem; a suffix is added only when this host already used the stem.
        var candidateId = candidateIdStem;
        // The key combines host and candidate ID, so the same tag ID under different hosts does
        // not clash.
        var seenKey = $"{obstacle.HostElementId}_{candidateId}";
        // For example, two obstacles on one host that share TagElementId 7 get "preexisting-7" and
        // then "preexisting-7-1"; a third gets "-2".
        if (!seenCandidateKeys.Add(seenKey))
        {
            // Counts upward from 1 until the set accepts a new host-and-ID key.
            var suffix = 1;
            while (!seenCandidateKeys.Add($"{obstacle.HostElementId}_{candidateIdStem}-{suffix}"))
            {
                suffix++;
            }
            // The suffixed key is already in the set, so a later duplicate moves on to the next
            // number.
            candidateId = $"{candidateIdStem}-{suffix}";
        }

        // Build a synthetic PhysicalTagCandidate so downstream id-keyed
        // lookups (OccupiedContentTypes, OccupiedOwners, OccupiedCandidateIds)
        // resolve to sensible values. Authored with `ContentType.Size` as a
        // dummy content type — the seeded tag is an obstacle, never picked
        // as a move candidate, so this is purely an identity holder.
        var dummyCandidate = BuildSyntheticBlockingCandidate(
            obstacle.HostElementId,
            hostGroup,
            candidateId);

        // The same fixed instance name is used by the synthetic candidate.
        var instanceName = "PRESEEDED_EXISTING_TAG";
        var familyName = $"ExistingTag:{obstacle.TagElementId}";
        var anchorPosition = obstacle.TagRect.Center;
        var orientation = TagOrientation.Horizontal;
        var rotation = 0.0;
        var layer = 0;
        // Stores the existing tag's element ID on the placed tag, alongside its footprint and
        // leader segments.
        var blockingExistingTagElementId = (ElementKey?)obstacle.TagElementId;
        Point2D? existingLeaderAttachPoint = null;
        TagFootprint2D seededFootprint = footprint;

        // The zone is set to DuctInsideZone and the padding mode to Strict. ExistingLeaderSegments
        // is set through the initializer, so the index sees the old leader polyline.
        return new PlacedTag(
            dummyCandidate,
            instanceName,
            familyName,
            anchorPosition,
            orientation,
            rotation,
            0.0,
            false,
            existingLeaderAttachPoint,
            seededFootprint,
            null,
            default,
            ZoneTypeName.DuctInsideZone,
            null,
            layer,
            "",
            false,
            false,
            TagReadableAngleMode.UndirectedLineReadableAxis,
            CollisionPaddingMode.Strict,
            blockingExistingTagElementId)
        {
            ExistingLeaderSegments = obstacle.LeaderSegments
        };
    }

    /// <summary>
    /// The binding is created disabled, and the trigger and placement content are a single Size
    /// entry.
    /// </summary>
    private static PhysicalTagCandidate BuildSyntheticBlockingCandidate(
        ElementKey hostElementId,
        ElementGroup hostGroup,
        string bindingId)
    {
        // The same set instance backs both the covered and triggered content sets.
        var dummyContent = new HashSet<ContentType> { ContentType.Size };
        // The emitting rule name marks where the synthetic candidate came from.
        return new PhysicalTagCandidate(
            ElementId: hostElementId,
            ElementGroup: hostGroup,
            InstanceName: "PRESEEDED_EXISTING_TAG",
            HostFamilyName: string.Empty,
            HostTypeName: string.Empty,
            TagBinding: new PhysicalTagBinding(
                Id: new PhysicalBindingId(bindingId),
                CoveredContentTypes: ReadOnlySetHelper.Create(dummyContent),
                TagFamilyName: string.Empty,
                TagFamilyTypeName: string.Empty,
                IsEnabled: false),
            TriggeredContentTypes: ReadOnlySetHelper.Create(dummyContent),
            PlacementContentType: ContentType.Size,
            EmittingRuleNames: ReadOnlySetHelper.Create(new HashSet<string> { "PreExistingTagObstacle" }));
    }

    /// <summary>
    /// Maps each element to its group. A repeated ElementId keeps the last entry because the
    /// indexer overwrites.
    /// </summary>
    public static Dictionary<ElementKey, ElementGroup> BuildHostGroupIndex(
        IReadOnlyList<ElementPlacementGeometry> allElements)
    {
        // Sized to the element count; duplicate IDs would leave it partly empty.
        var hostGroupsByElementId = new Dictionary<ElementKey, ElementGroup>(allElements.Count);
        foreach (var element in allElements)
        {
            hostGroupsByElementId[element.ElementId] = element.ElementGroup;
        }

        return hostGroupsByElementId;
    }

    /// <summary>
    /// Records each candidate's position in the caller's list, before reordering. The secondary
    /// pass sorts by these positions.
    /// </summary>
    private static IReadOnlyDictionary<string, int> CaptureSourceCandidateIndices(
        IReadOnlyList<PlacementCandidate> candidates)
    {
        // Ordinal comparison matches the string keys used in the failure sorting and the other ID
        // sets.
        var indices = new Dictionary<string, int>(candidates.Count, StringComparer.Ordinal);
        for (var index = 0; index < candidates.Count; index++)
        {
            // A duplicate ID would make the position ambiguous, so the whole run stops with the
            // clashing ID in the message.
            if (indices.ContainsKey(candidates[index].CandidateId))
            {
                throw new InvalidOperationException(
                    "Placement candidates must have unique candidate IDs before ordering. " +
                    $"duplicateCandidateId={candidates[index].CandidateId}.");
            }

            indices.Add(candidates[index].CandidateId, index);
        }

        return indices;
    }

    /// <summary>
    /// The result of placing one candidate. ZoneOrder is filled whether it worked or not, so the
    /// inside retries can pass it on.
    /// </summary>
    private readonly record struct CandidatePlacementAttempt(
        PlacedTag? PlacedTag,
        PositionResult? Result,
        SecondaryMemberOrientation? AttemptedOrientation,
        IReadOnlyList<ZoneTypeName> ZoneOrder)
    {
        /// <summary>
        /// A success needs both the tag and the search result; Failure sets both to null.
        /// </summary>
        public bool Succeeded => PlacedTag is not null && Result is not null;

        /// <summary>
        /// A success always carries an orientation, taken from the position result.
        /// </summary>
        public static CandidatePlacementAttempt Success(
            PlacedTag placedTag,
            PositionResult result,
            SecondaryMemberOrientation orientation,
            IReadOnlyList<ZoneTypeName> zoneOrder)
        {
            return new CandidatePlacementAttempt(placedTag, result, orientation, zoneOrder);
        }

        /// <summary>
        /// The orientation may be null when no zone produced a frame.
        /// </summary>
        public static CandidatePlacementAttempt Failure(
            SecondaryMemberOrientation? attemptedOrientation,
            IReadOnlyList<ZoneTypeName> zoneOrder)
        {
            return new CandidatePlacementAttempt(null, null, attemptedOrientation, zoneOrder);
        }
    }

    /// <summary>
    /// Attempts to place a single candidate through each orientation pass
    /// its setting allows. Passes after the first skip the duct inside zone.
    /// Returns the first successful attempt, otherwise the first pass's failure.
    /// </summary>
    private CandidatePlacementAttempt TryPlaceCandidate(
        PlacementCandidate candidate,
        ZoneFactory zoneFactory,
        PositionFinder positionFinder,
        SpatialIndex spatialIndex,
        ZoneOccupancyEvaluator zoneOccupancyEvaluator,
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups,
        bool skipDuctInsideZone,
        IReadOnlyList<ZoneTypeName>? zoneOrder = null)
    {
        // Keeps the first pass's failure, so a failed candidate reports the orientation and zone
        // order from its first pass.
        CandidatePlacementAttempt? firstAttempt = null;

        // Passes come from the candidate's orientation setting and are tried in the order given.
        var passes = TagOrientationPlanner.PrimaryPasses(candidate.TagOrientationSetting);
        for (var passIndex = 0; passIndex < passes.Count; passIndex++)
        {
            // After the first pass, the inside zone is always skipped, even when the caller
            // allowed it.
            var passAttempt = TryPlaceCandidateInPass(
                candidate with { OrientationPass = passes[passIndex] },
                zoneFactory,
                positionFinder,
                spatialIndex,
                zoneOccupancyEvaluator,
                gridGroups,
                skipDuctInsideZone: skipDuctInsideZone || passIndex > 0,
                zoneOrder);
            if (passAttempt.Succeeded)
            {
                return passAttempt;
            }

            // Only the first failure is kept; later failures are thrown away.
            firstAttempt ??= passAttempt;
        }

        // Needs at least one pass; with none, firstAttempt would still be null here.
        return firstAttempt!.Value;
    }

    /// <summary>
    /// Searches one orientation pass: it builds eligible zones, filters and orders them, then tries
    /// every padding profile of each zone until the position finder returns a position. A hit is
    /// inserted into the spatial index at once.
    /// </summary>
    private CandidatePlacementAttempt TryPlaceCandidateInPass(
        PlacementCandidate candidate,
        ZoneFactory zoneFactory,
        PositionFinder positionFinder,
        SpatialIndex spatialIndex,
        ZoneOccupancyEvaluator zoneOccupancyEvaluator,
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups,
        bool skipDuctInsideZone,
        IReadOnlyList<ZoneTypeName>? zoneOrder)
    {
        // Checked before any zone work, so a cancel stops the run between passes and between
        // candidates.
        AutoTagLiveProgress.ThrowIfCancelRequested();

        List<EligibleZone> eligibleZones;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.zones.eligible-zones"))
        {
            // Zones too full to search are already dropped here.
            eligibleZones = BuildEligibleZones(candidate, zoneFactory, zoneOccupancyEvaluator);
        }

        // Removes the inside zone after eligibility, so its occupancy is still evaluated but never
        // searched.
        if (skipDuctInsideZone)
        {
            eligibleZones = eligibleZones
                .Where(entry => entry.Zone.TypeName != ZoneTypeName.DuctInsideZone)
                .ToList();
        }

        List<EligibleZone> orderedZones;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.zones.order"))
        {
            // When an order is given, zones are taken in that type order. Eligible zones whose
            // type is not listed are dropped, and zones of the same type keep their eligibility
            // order.
            orderedZones = zoneOrder is null
                ? ZoneOrderingService.OrderZones(
                    candidate,
                    eligibleZones,
                    new ZoneOrderingContext(
                        ResolveGridAssignedDirection(gridGroups, candidate.ElementId)))
                : zoneOrder.SelectMany(type => eligibleZones.Where(entry => entry.Zone.TypeName == type)).ToList();
        }

        // When no order is given, the eligible order is followed by every convention zone type,
        // with duplicates removed. Types that were too full this time still reach the order passed
        // to the next member.
        var orderedZoneTypes = zoneOrder ?? orderedZones.Select(entry => entry.Zone.TypeName)
            .Concat(candidate.Convention.Zones.Select(reference => reference.Type)
                .Where(type => !skipDuctInsideZone || type != ZoneTypeName.DuctInsideZone))
            .Distinct()
            .ToList();

        // ── Trace: start ──────────────────────────────────────────────
        var tracePass = skipDuctInsideZone ? "duct-outside" : "primary";
        // The trace label adds the orientation pass, for example "duct-outside-" followed by the
        // pass name.
        if (candidate.OrientationPass != TagOrientationPass.Primary)
        {
            tracePass = $"{tracePass}-{candidate.OrientationPass}";
        }
        // Only timed when performance diagnostics are on. A null stopwatch also keeps the
        // slow-candidate check false.
        var performanceStopwatch = AutoTagPerformanceDiagnosticsLogger.Enabled
            ? Stopwatch.StartNew()
            : null;
        if (PlacementTraceLogger.Enabled)
        {
            PlacementTraceLogger.CandidateStart(candidate, tracePass);
            PlacementTraceLogger.ConventionZones(
                candidate,
                candidate.Convention.Zones.Select(zoneRef => zoneRef.Type.ToString()).ToList());
            for (var i = 0; i < orderedZones.Count; i++)
            {
                PlacementTraceLogger.ZoneOrdered(
                    candidate, i, orderedZones[i].Zone, orderedZones[i].Occupancy.OccupiedRatio);
            }
        }

        // Captured once, from the first zone and profile whose frame list is not empty; later
        // zones do not replace it.
        SecondaryMemberOrientation? attemptedOrientation = null;
        foreach (var entry in orderedZones)
        {
            var baseZone = entry.Zone;
            // A zone may be searched more than once, once per padding profile that
            // InsidePaddingFallback gives for its type.
            foreach (var paddingProfile in InsidePaddingFallback.ResolveProfiles(
                baseZone,
                _settings))
            {
                IZone zone;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.zones.resolve-search-zone"))
                {
                    // Relaxed profiles on zones that allow a retry get a zone rebuilt with a zero
                    // inside inset; otherwise the base zone is used.
                    zone = ResolveZoneForSearchPass(
                        zoneFactory,
                        candidate,
                        baseZone,
                        paddingProfile);
                }

                // Taken before the search, so even a candidate that fails everywhere has an
                // orientation for the secondary pass.
                if (attemptedOrientation is null)
                {
                    using var orientationTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
                        "placement.primary.zones.orientation-capture");
                    // Frames come from the zone actually searched, which may be the rebuilt
                    // relaxed one.
                    var frames = TagOrientationPlanner.FramesForZone(
                        zone,
                        candidate,
                        _overflowVisualFrame,
                        gridGroups);
                    // An empty frame list leaves the orientation null, so the next zone or profile
                    // gets a chance to supply it.
                    if (frames.Count > 0)
                    {
                        attemptedOrientation = SecondaryAttemptedOrientation.FromResolved(
                            candidate,
                            zone,
                            frames[0],
                            _overflowVisualFrame);
                    }
                }

                PositionResult result;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.zones.position-search"))
                {
                    // The span factor from eligibility is only set for zones that do not allow
                    // own-body overlap.
                    result = positionFinder.Search(
                        zone,
                        candidate.TagSize,
                        candidate,
                        paddingProfile,
                        outsideCenterSpanFactor: entry.OutsideCenterSpanFactor);
                }
                PlacementTraceLogger.ZoneSearch(candidate, zone, result);

                // The first hit ends the search; later zones and profiles are not tried.
                if (result.Found)
                {
                    using var placeTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.zones.commit");
                    // Turns the search result into a PlacedTag before it is inserted into the
                    // index.
                    var placedTag = BuildPlacedTag(candidate, result);
                    PlacementTraceLogger.PrimaryPlaced(candidate, placedTag);
                    // Inserted right away so every later candidate's collision checks see this
                    // tag.
                    spatialIndex.InsertTag(placedTag);
                    // On success, the orientation comes from the actual result, not from the frame
                    // captured earlier.
                    var orientation = SecondaryMemberOrientation.FromPrimaryResult(candidate.CandidateId, result);
                    performanceStopwatch?.Stop();
                    // Logs candidates that took 250 ms or more; a null stopwatch makes the
                    // comparison false.
                    if (performanceStopwatch?.Elapsed.TotalMilliseconds >= 250)
                    {
                        AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
                            $"PRIMARY_SLOW_CANDIDATE pass={tracePass} id={candidate.CandidateId} " +
                            $"element={candidate.ElementId} elapsedMs={performanceStopwatch.Elapsed.TotalMilliseconds:F1} " +
                            $"zone={result.ZoneType}");
                    }

                    // Returns the full type order computed above, which the inside retries use for
                    // the next member.
                    return CandidatePlacementAttempt.Success(placedTag, result, orientation, orderedZoneTypes);
                }
            }
        }

        // ── Trace: complete zone miss ─────────────────────────────────
        PlacementTraceLogger.PrimaryFailed(candidate, tracePass);
        // The stopwatch is stopped before the lazy log reads its elapsed time.
        performanceStopwatch?.Stop();
        AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
            $"PRIMARY_CANDIDATE_RESULT pass={tracePass} id={candidate.CandidateId} " +
            $"element={candidate.ElementId} outcome=failed elapsedMs={performanceStopwatch?.Elapsed.TotalMilliseconds:F1} " +
            $"zonesTried={orderedZones.Count}");

        // Carries the captured orientation, which may be null, and the type order, so both reach
        // the caller.
        return CandidatePlacementAttempt.Failure(attemptedOrientation, orderedZoneTypes);
    }

    /// <summary>
    /// Only a relaxed, non-strict profile on a zone type that allows a retry rebuilds the zone;
    /// every other case reuses the base zone.
    /// </summary>
    private static IZone ResolveZoneForSearchPass(
        ZoneFactory zoneFactory,
        PlacementCandidate candidate,
        IZone baseZone,
        CollisionPaddingProfile profile)
    {
        // Strict profiles always search the original zone, which keeps its inside inset.
        if (!InsidePaddingFallback.AllowsRelaxedRetry(baseZone.TypeName)
            || profile.Mode == CollisionPaddingMode.Strict)
        {
            return baseZone;
        }

        // The candidate's own reference for this type is used if present, else default simple
        // parameters.
        var zoneReference = candidate.Convention.Zones.FirstOrDefault(zone => zone.Type == baseZone.TypeName) ??
            new ZoneReference(baseZone.TypeName, SimpleZoneParams.Default);

        // The inset override of 0.0 is what sets the relaxed zone apart from the base zone.
        return zoneFactory.Create(
            zoneReference,
            candidate,
            insideHostInsetOverrideMm: 0.0);
    }

    /// <summary>
    /// Turns each zone reference into the zones it yields, tagged with the reference's position,
    /// the occupancy and an optional span factor. Zones too full to search are left out.
    /// </summary>
    internal static List<EligibleZone> BuildEligibleZones(
        PlacementCandidate candidate,
        ZoneFactory zoneFactory,
        ZoneOccupancyEvaluator zoneOccupancyEvaluator)
    {
        var eligibleZones = new List<EligibleZone>();
        // Counts references, not zones, so all zones made from one reference share one
        // OriginalIndex.
        var zoneIndex = 0;

        foreach (var zoneReference in candidate.Convention.Zones)
        {
            // Taken before CreateMany, so a reference that yields no zones still uses up its
            // index.
            var originalIndex = zoneIndex++;
            // One reference can yield several zones, for example one for each direction.
            var zones = zoneFactory.CreateMany(zoneReference, candidate);
            // Resolved once per reference and shared by all zones it yields.
            var outsideCenterSpanFactor = OutsideZoneCenterSpanResolver.ResolveFactorFromReference(zoneReference);
            foreach (var zone in zones)
            {
                ZoneOccupancy occupancy;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.eligible.occupancy"))
                {
                    // Occupancy is measured while leaving out the candidate's own element.
                    occupancy = zoneOccupancyEvaluator.Evaluate(zone, candidate.ElementId);
                }

                // Too-full zones never reach ordering, so they appear neither in the ordered zones
                // nor in the trace.
                if (occupancy.IsTooFullToSearch)
                {
                    continue;
                }

                // Only zones that do not allow own-body overlap get the span factor.
                var factorForZone = !zone.AllowOwnBodyOverlap
                    ? outsideCenterSpanFactor
                    : (double?)null;
                // Each entry keeps its occupancy, so ordering and trace logging can use the
                // occupied ratio.
                eligibleZones.Add(new EligibleZone(zone, originalIndex, occupancy, factorForZone));
            }
        }

        return eligibleZones;
    }

    /// <summary>
    /// Returns null for elements outside any grid group and for groups without an assigned
    /// direction yet.
    /// </summary>
    private static CardinalDirection? ResolveGridAssignedDirection(
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups,
        ElementKey elementId)
    {
        // Reads the direction UpdateGridGroup stores, so later members of a group follow the first
        // member's placed direction.
        return gridGroups.TryGetValue(elementId, out var group)
            ? group.AssignedDirection
            : null;
    }

    /// <summary>
    /// OriginalIndex is the zone's reference position in the convention, and
    /// OutsideCenterSpanFactor is null for zones that allow own-body overlap.
    /// </summary>
    internal readonly record struct EligibleZone(
        IZone Zone,
        int OriginalIndex,
        ZoneOccupancy Occupancy,
        double? OutsideCenterSpanFactor = null);

    /// <summary>
    /// Updates grid group assignment after a successful placement.
    /// Only air terminals belong to grid groups.
    /// </summary>
    private static void UpdateGridGroup(
        IReadOnlyDictionary<ElementKey, GridGroup> gridGroups,
        PlacementCandidate candidate,
        PositionResult result)
    {
        // Results without a chosen direction leave the group untouched.
        if (!result.ChosenDirection.HasValue) return;

        // Candidates outside any grid group are ignored; only air terminals are ever grouped.
        if (!gridGroups.TryGetValue(candidate.ElementId, out var group)) return;

        // Set only once per group: the first placed member's direction wins, and later ones do not
        // change it.
        if (!group.AssignedDirection.HasValue)
        {
            group.AssignedDirection = result.ChosenDirection;
        }

        // The primary axis is also set only once, and not at all when the policy keeps the tag
        // horizontal.
        if (!group.AssignedPrimaryAxis.HasValue &&
            !AirTerminalTagOrientationPolicy.ShouldKeepTagHorizontal(
                candidate.Geometry,
                candidate.Convention.Orientation))
        {
            group.AssignedPrimaryAxis = candidate.Geometry.PrimaryAxis;
        }
    }

    /// <summary>
    /// A plain filter on ElementGroup.AirTerminal that keeps input order.
    /// </summary>
    private static IReadOnlyList<ElementPlacementGeometry> SelectAirTerminals(
        IReadOnlyList<ElementPlacementGeometry> elements)
    {
        var result = new List<ElementPlacementGeometry>();
        foreach (var element in elements)
        {
            if (element.ElementGroup == ElementGroup.AirTerminal)
            {
                result.Add(element);
            }
        }

        return result;
    }

    /// <summary>
    /// Converts a PositionResult to a PlacedTag, filling in candidate metadata.
    /// </summary>
    private static PlacedTag BuildPlacedTag(
        PlacementCandidate candidate,
        PositionResult result)
    {
        // Readable angle and padding mode are taken straight from the search result.
        var readableAngleMode = result.ReadableAngleMode;

        var paddingMode = result.PaddingMode;

        // The family name argument in third position is null, the leader flag is false and no
        // leader attach point is set. Zone, layer and footprint come from the result, and the
        // leader attach offset is set through the initializer.
        return new PlacedTag(
            candidate.Candidate,
            candidate.InstanceName,
            null,
            result.Position,
            result.Orientation,
            result.RotationRadians,
            result.MeasurementRotationCorrectionRadians,
            false,
            null,
            result.Footprint,
            null,
            candidate.MeasurementTagCenterToAnchorOffset,
            result.ZoneType,
            result.ReferenceSegmentIndex,
            result.Layer,
            candidate.FamilyName,
            false,
            result.SkipViewReadabilityFlip,
            readableAngleMode,
            paddingMode)
        {
            MeasurementTagCenterToLeaderAttachOffset = candidate.MeasurementTagCenterToLeaderAttachOffset
        };
    }

    /// <summary>
    /// Builds the spatial index from all model elements as placement geometry.
    /// Inserts the body of each blocking element, plus its visible interior
    /// lines and symbolic graphics where present.
    /// </summary>
    public static SpatialIndex BuildSpatialIndex(
        IReadOnlyList<ElementPlacementGeometry> elements)
    {
        // The constructor argument is used as given.
        var index = new SpatialIndex(300d);

        foreach (var element in elements)
        {
            // Non-blocking elements add nothing to the index: no body, lines or graphics.
            if (element.IsNonBlocking) continue;

            // Insert main body from its precise footprints when available.
            if (!InsertPreciseFootprints(index, element, SpatialEntryKind.HostBody))
            {
                // No precise footprints (symbols, compound markers):
                // fall back to the full bounding box.
                if (element.OrientedBox.HasValue)
                {
                    // Without precise footprints, the oriented box is used if there is one, since
                    // it fits a rotated element more tightly than the axis-aligned box.
                    index.Insert(element.OrientedBox.Value, element.ElementId, SpatialEntryKind.HostBody);
                }
                else
                {
                    // Last fallback, so every blocking element always has at least one body entry.
                    index.Insert(element.BoundingBox, element.ElementId, SpatialEntryKind.HostBody);
                }
            }

            // Elements with interior collision features also contribute their visible lines.
            if (element.Semantics.HasInteriorCollisionFeatures
                && element.VisibleLines is { Count: > 0 })
            {
                // Lines are only added for elements with interior collision features and at least
                // one visible line.
                InsertVisibleLines(index, element);
            }

            // Symbolic graphics of the element are indexed as well.
            if (element.VisibleGraphics is { } symbolicLineGraphics)
            {
                // Symbolic graphics are added for any blocking element that has them, whatever its
                // collision features.
                index.InsertSymbolicGraphics(symbolicLineGraphics, element.ElementId);
            }
        }

        return index;
    }

    /// <summary>
    /// Inserts an element's precise footprints (FootprintOBBs and
    /// FootprintPolygons) with the given entry kind. Returns true when at
    /// least one precise shape was inserted.
    /// </summary>
    private static bool InsertPreciseFootprints(
        SpatialIndex index,
        ElementPlacementGeometry element,
        SpatialEntryKind kind)
    {
        // Either kind of shape alone is enough for a true result; both kinds are inserted when
        // both are present.
        var inserted = false;
        // Null and empty lists are both treated as absent.
        if (element.FootprintOBBs is { Count: > 0 })
        {
            foreach (var footprint in element.FootprintOBBs)
            {
                index.Insert(footprint, element.ElementId, kind);
            }

            inserted = true;
        }

        // Polygons are added next to the OBBs, not instead of them.
        if (element.FootprintPolygons is { Count: > 0 })
        {
            foreach (var polygon in element.FootprintPolygons)
            {
                index.Insert(polygon, element.ElementId, kind);
            }

            inserted = true;
        }

        // False makes the caller fall back to a box.
        return inserted;
    }

    /// <summary>
    /// Inserts each visible line of an element into the spatial index as a
    /// thin OBB strip of the line's thickness.
    /// </summary>
    private static void InsertVisibleLines(
        SpatialIndex index,
        ElementPlacementGeometry element)
    {
        // Guards direct calls; BuildSpatialIndex already checks for a non-empty list.
        if (element.VisibleLines is null)
        {
            return;
        }

        foreach (var carrier in element.VisibleLines)
        {
            var line = carrier.Geometry;
            // Each line becomes a strip as wide as its thickness in millimetres, running between
            // its two endpoints.
            var obb = OBB.FromLineAndWidth(line.Start, line.End, line.ThicknessMm);
            // Operation-arrow lines are stored as opening cutouts; all other lines count as part
            // of the host body.
            var kind = carrier.Kind == ElementCollisionLineKind.OperationArrow
                ? SpatialEntryKind.OpeningCutout
                : SpatialEntryKind.HostBody;
            index.Insert(obb, element.ElementId, kind);
        }
    }

}
