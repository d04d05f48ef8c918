/*
 * Finds a collision-free position for one tag in a zone, working in the zone's local frame where t
 * runs along the primary axis and d across it, and returns it as a PositionResult. Search resolves
 * the tag orientations, an ideal t and, for zones that do not allow own-body overlap, an outside
 * center span. It then queries nearby spatial entries once into a reused list and walks
 * orientations, then band centers in d, then candidate t values. Each candidate is validated and
 * moved toward a preferred d before it is committed. The two Diagnose methods repeat this setup to
 * report guide ranges or first-band blockers, and share the instance's forbidden-region cache with
 * Search.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Logging;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Holds settings, the collision detector and two reusable buffers, so calls made on one instance
/// share that mutable state.
/// </summary>
public sealed class PositionFinder
{
    /// <summary>
    /// Number of bisection steps after the coarse relaxation walk. Each step halves the gap between
    /// the last blocked d and the last feasible d, so a 25 mm gap shrinks to 25/256, about 0.1 mm.
    /// </summary>
    private const int BandRelaxationRefinementIterations = 8;
    /// <summary>
    /// Tolerance in millimetres with two uses: widening the outside center span in
    /// IsOutsideCenterAllowed, and treating two band centers as equal in AppendDistinctBandCenter.
    /// </summary>
    private const double OutsideCenterContainmentEpsilonMm = 0.001;

    private readonly GlobalPlacementSettings _settings;
    private readonly CollisionDetector _collisionDetector;
    private readonly OverflowVisualFrame _visualFrame;
    /// <summary>
    /// Optional grid groups, passed unchanged to TagOrientationPlanner when orientation frames are
    /// resolved.
    /// </summary>
    private readonly IReadOnlyDictionary<ElementKey, GridGroup>? _gridGroups;
    private readonly IOutsideZoneCenterSpanResolver _outsideCenterSpanResolver;
    private readonly IOutsideZoneCorridorChecker _outsideCorridorChecker;
    private readonly TagOwnershipJudge _ownershipJudge;
    /// <summary>
    /// Created by the first ResetForbiddenRegionCache call and then reset in place for each later
    /// orientation or diagnosis.
    /// </summary>
    private BandSearch.ForbiddenRegionCache? _forbiddenRegionCache;
    /// <summary>
    /// Broad-phase entries for the current Search call, cleared and refilled each time, so
    /// BandSearch and the validation steps read whatever the last query stored.
    /// </summary>
    private readonly List<SpatialEntry> _searchZoneEntries = new();

    /// <summary>
    /// The ownership judge and the corridor checker are built on the collision detector's spatial
    /// index. A null elementGroups becomes an empty dictionary, so the judge always receives a map.
    /// </summary>
    public PositionFinder(
        GlobalPlacementSettings settings,
        CollisionDetector collisionDetector,
        OverflowVisualFrame visualFrame,
        IReadOnlyDictionary<ElementKey, GridGroup>? gridGroups = null,
        IReadOnlyDictionary<ElementKey, ElementGroup>? elementGroups = null)
    {
        _settings = settings;
        _collisionDetector = collisionDetector;
        _visualFrame = visualFrame;
        _gridGroups = gridGroups;
        _outsideCenterSpanResolver = new OutsideZoneCenterSpanResolver();
        _outsideCorridorChecker = new OutsideZoneCorridorChecker(collisionDetector.SpatialIndex);
        _ownershipJudge = new TagOwnershipJudge(collisionDetector.SpatialIndex, elementGroups ?? new Dictionary<ElementKey, ElementGroup>(), settings.OwnershipMarginMm);
    }

    /// <summary>
    /// Reports the guide geometry an outside-zone search would use: the center span, the extents of
    /// the primary orientation, the broad-phase region and, for each band center, the t ranges
    /// where a tag center may go. Returns null for zones that allow own-body overlap and when no
    /// orientation resolves. Only the first orientation is measured.
    /// </summary>
    public OutsidePlacementGuideDiagnostic? DiagnoseOutsidePlacementGuides(
        IZone zone,
        TagSize tagSize,
        PlacementCandidate candidate,
        ZoneReference sourceZoneReference)
    {
        if (zone.AllowOwnBodyOverlap)
        {
            return null;
        }

        IReadOnlyList<ResolvedTagOrientation> orientations = TagOrientationPlanner.FramesForZone(
            zone,
            candidate,
            _visualFrame,
            _gridGroups);
        if (orientations.Count == 0)
        {
            return null;
        }

        // The span factor here comes from sourceZoneReference. Search and DiagnoseFirstOutsideBand
        // instead take an explicit factor or the default for the zone's type name.
        double outsideCenterSpanFactor = OutsideZoneCenterSpanResolver.ResolveFactorFromReference(sourceZoneReference);
        OutsideZoneCenterSpan centerSpan = _outsideCenterSpanResolver.Resolve(
            zone,
            candidate.Geometry,
            outsideCenterSpanFactor);
        ResolvedTagOrientation primaryOrientation = orientations[0];
        ProjectedTagExtents tagExtents = TagPlacementGeometryFactory.ResolveProjectedTagExtents(tagSize, primaryOrientation, zone);
        double idealT = ResolveOutsideIdealT(zone, centerSpan, tagExtents.ExtentInT);

        // Each band center is paired with the center ranges BandSearch allows at that d. The
        // ranges are copied into diagnostic records so the result holds no BandSearch types.
        var bands = GetBandCentersForZone(zone, tagExtents.ExtentInD, candidate, idealT)
            .Select(bandCenterD =>
            {
                var centerRanges = BandSearch.ResolveOutsideCenterRanges(zone, tagExtents.ExtentInT, tagExtents.ExtentInD, bandCenterD, centerSpan)
                    .Select(range => new OutsidePlacementCenterRange(range.Min, range.Max))
                    .ToList();
                return new OutsidePlacementBandGuide(bandCenterD, centerRanges);
            })
            .ToList();
        // Always uses the strict profile, even where Search would have been called with a profile
        // override.
        CollisionPaddingProfile strictProfile = EntryCollisionRules.BuildStrictProfile(_settings);
        Rect2D queryRegion = BuildZoneQueryRegion(zone, tagSize, candidate, orientations, idealT, strictProfile, centerSpan);

        return new OutsidePlacementGuideDiagnostic(
            centerSpan.HostCenter,
            centerSpan.MinT,
            centerSpan.MaxT,
            tagExtents.ExtentInT,
            tagExtents.ExtentInD,
            queryRegion,
            bands);
    }

    /// <summary>
    /// Explains why the first outside band gave no candidate t. Returns null for inside zones, when
    /// no orientation or no band exists, when the band search does find candidates, and when
    /// nothing intersects the tag at the sampled position. Otherwise it lists each entry that
    /// blocks the tag there, with its raw and padded outline.
    /// </summary>
    public FirstBandPlacementDiagnostic? DiagnoseFirstOutsideBand(
        IZone zone,
        TagSize tagSize,
        PlacementCandidate candidate,
        double? outsideCenterSpanFactor = null)
    {
        if (zone.AllowOwnBodyOverlap)
        {
            return null;
        }

        IReadOnlyList<ResolvedTagOrientation> orientations = TagOrientationPlanner.FramesForZone(
            zone,
            candidate,
            _visualFrame,
            _gridGroups);
        if (orientations.Count == 0)
        {
            return null;
        }

        // A caller-supplied factor wins. Otherwise the default for the zone's type name is used,
        // as in Search.
        double resolvedFactor = outsideCenterSpanFactor ?? OutsideZoneCenterSpanResolver.ResolveDefaultFactor(zone.TypeName);
        OutsideZoneCenterSpan centerSpan = _outsideCenterSpanResolver.Resolve(
            zone,
            candidate.Geometry,
            resolvedFactor);
        ResolvedTagOrientation primaryOrientation = orientations[0];
        ProjectedTagExtents tagExtents = TagPlacementGeometryFactory.ResolveProjectedTagExtents(tagSize, primaryOrientation, zone);
        double idealT = ResolveOutsideIdealT(zone, centerSpan, tagExtents.ExtentInT);
        var bandCenters = GetBandCentersForZone(zone, tagExtents.ExtentInD, candidate, idealT);
        if (bandCenters.Count == 0)
        {
            return null;
        }

        var strictProfile = EntryCollisionRules.BuildStrictProfile(_settings);
        Rect2D queryRegion = BuildZoneQueryRegion(zone, tagSize, candidate, orientations, idealT, strictProfile, centerSpan);
        // Fills a fresh list and leaves _searchZoneEntries as it is.
        var zoneEntries = QueryZoneEntries(queryRegion);
        // This resets the cache that Search also uses, now for the primary orientation's centered
        // tag polygon.
        var forbiddenRegions = ResetForbiddenRegionCache(
            TagPlacementGeometryFactory.BuildCenteredTagPolygon(tagSize, primaryOrientation, zone),
            zoneEntries.Count);
        var firstBandDs = BandSearch.FindCandidateTsAtBand(
            zone,
            zoneEntries,
            candidate.ElementId,
            tagSize,
            primaryOrientation.Orientation,
            tagExtents.ExtentInT,
            tagExtents.ExtentInD,
            bandCenters[0],
            idealT,
            strictProfile,
            forbiddenRegions,
            centerSpan);
        // Any candidate t means the first band is not fully blocked, so there is nothing to
        // explain.
        if (firstBandDs.Count > 0)
        {
            return null;
        }

        // Blockers are probed at a single sample, idealT on the first band. Entries that only
        // block other t values on that band are not listed.
        Point2D firstCenter = zone.ToWorldPosition(idealT, bandCenters[0]);
        TagPlacementGeometry tagPlacement = TagPlacementGeometryFactory.CreateTagPlacement(
            firstCenter,
            tagSize,
            primaryOrientation,
            zone);
        var blockers = new List<FirstBandCollisionBlocker>();
        foreach (SpatialEntry entry in zoneEntries)
        {
            // Entries that the host rules exempt are skipped here in the same way the collision
            // checks skip them.
            if (EntryCollisionRules.ShouldSkipForHost(candidate.ElementId, zone.AllowOwnBodyOverlap, entry))
            {
                continue;
            }

            double padding = EntryCollisionRules.ResolvePadding(candidate.ElementId, entry, strictProfile);
            // Only the Intersects flag of the result is read. The translation vector is not used.
            SpatialEntryCollisionResult result = SpatialEntryCollision.IntersectsWithMTV(tagPlacement.Footprint, entry, padding);
            if (!result.Intersects)
            {
                continue;
            }

            blockers.Add(new FirstBandCollisionBlocker(
                entry.ElementId,
                entry.Kind,
                BuildEntryPolygon(entry, 0),
                BuildEntryPolygon(entry, padding),
                padding));
        }

        // A band with no candidates can still yield null here if no entry intersects at the one
        // sampled center.
        return blockers.Count > 0
            ? new FirstBandPlacementDiagnostic(
                tagPlacement.Footprint,
                firstCenter,
                bandCenters[0],
                blockers)
            : null;
    }

    /// <summary>
    /// Builds the outline of an entry, grown by a padding, from the most specific shape it carries.
    /// An oriented box has both extents grown, so 100 and 40 with padding 5 become 105 and 45.
    /// Otherwise an existing convex polygon is inflated, and as a last resort the axis-aligned
    /// bounding box is inflated. Padding 0 gives the raw outline.
    /// </summary>
    private static IReadOnlyList<Point2D> BuildEntryPolygon(SpatialEntry entry, double paddingMm)
    {
        if (entry.OrientedBox.HasValue)
        {
            OBB box = entry.OrientedBox.Value;
            return new OBB(
                box.Center,
                box.AxisX,
                box.AxisY,
                box.ExtentX + paddingMm,
                box.ExtentY + paddingMm).GetCorners();
        }

        if (entry.ConvexPolygon is { Length: > 0 })
        {
            return CollisionMath.InflateConvexPolygon(entry.ConvexPolygon, paddingMm);
        }

        // The fallback corners go min-min, max-min, max-max, min-max, which keeps the four points
        // in order around the rectangle.
        Rect2D paddedBounds = entry.BoundingBox.Inflate(paddingMm);
        return new Point2D[]
        {
            new(paddedBounds.MinX, paddedBounds.MinY),
            new(paddedBounds.MaxX, paddedBounds.MinY),
            new(paddedBounds.MaxX, paddedBounds.MaxY),
            new(paddedBounds.MinX, paddedBounds.MaxY)
        };
    }

    /// <summary>
    /// Returns the first committed position. Preference runs in this order: the planner's
    /// orientation order, then band order, then the order of t candidates from BandSearch.
    /// profileOverride replaces the strict padding profile. outsideCenterSpanFactor replaces the
    /// type-name default for outside zones. NotFound comes back only after every combination has
    /// been exhausted.
    /// </summary>
    public PositionResult Search(
        IZone zone,
        TagSize tagSize,
        PlacementCandidate candidate,
        CollisionPaddingProfile? profileOverride = null,
        double? outsideCenterSpanFactor = null)
    {
        CollisionPaddingProfile profile = profileOverride ?? EntryCollisionRules.BuildStrictProfile(_settings);
        // Diagnostics may be null, so every later use goes through the null-conditional operator.
        PrimaryZoneSearchDiagnostics? diagnostics = PrimaryZoneSearchDiagnostics.Start(candidate, zone, profile.Mode);
        IReadOnlyList<ResolvedTagOrientation> orientations;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.orientations"))
        {
            orientations = TagOrientationPlanner.FramesForZone(
                zone,
                candidate,
                _visualFrame,
                _gridGroups);
        }

        OutsideZoneCenterSpan? outsideCenterSpan = null;
        // The center span exists only for zones that forbid overlapping the host body. Whether it
        // is null then selects the outside rules for ideal t, the query region, band containment
        // and validation.
        if (!zone.AllowOwnBodyOverlap)
        {
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.center-span"))
            {
                double resolvedOutsideCenterSpanFactor = outsideCenterSpanFactor ?? OutsideZoneCenterSpanResolver.ResolveDefaultFactor(zone.TypeName);
                outsideCenterSpan = _outsideCenterSpanResolver.Resolve(
                    zone,
                    candidate.Geometry,
                    resolvedOutsideCenterSpanFactor);
            }
        }
        double idealT;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.ideal-t"))
        {
            var sibTags = _collisionDetector.SpatialIndex.GetTagsForElement(candidate.ElementId);
            // With no orientations, the tag width stands in for the t extent. The orientation loop
            // below then never runs and the search ends as NotFound.
            double primaryTagExtentInT = orientations.Count > 0
                ? TagPlacementGeometryFactory.ResolveProjectedTagExtents(tagSize, orientations[0], zone).ExtentInT
                : tagSize.WidthMm;
            idealT = ResolveIdealTForZone(zone, candidate, sibTags, outsideCenterSpan, primaryTagExtentInT);
        }

        Rect2D queryRegion;
        using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.broad-phase"))
        {
            // One query region serves every orientation, so it has to cover the bands of each one.
            // BuildZoneQueryRegion merges them for that reason.
            queryRegion = BuildZoneQueryRegion(zone, tagSize, candidate, orientations, idealT, profile, outsideCenterSpan);
            // Clearing first keeps entries from an earlier call out of this search.
            _searchZoneEntries.Clear();
            QueryZoneEntriesInto(queryRegion, _searchZoneEntries);
        }
        diagnostics?.SetSearchSpace(queryRegion, _searchZoneEntries.Count, orientations.Count, idealT);

        foreach (ResolvedTagOrientation resolvedOrientation in orientations)
        {
            TagOrientation orientation = resolvedOrientation.Orientation;
            BandSearch.ForbiddenRegionCache forbiddenRegions;
            ProjectedTagExtents tagExtents;
            IReadOnlyList<double> bandCenters;
            using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.band-setup"))
            {
                // The forbidden regions depend on the tag polygon, and that polygon changes with
                // orientation, so the cache is reset once per orientation.
                forbiddenRegions = ResetForbiddenRegionCache(
                    TagPlacementGeometryFactory.BuildCenteredTagPolygon(tagSize, resolvedOrientation, zone),
                    _searchZoneEntries.Count);
                tagExtents = TagPlacementGeometryFactory.ResolveProjectedTagExtents(tagSize, resolvedOrientation, zone);
                // Band centers depend on this orientation's d extent. Inside zones also order them
                // around a preferred d.
                bandCenters = GetBandCentersForZone(zone, tagExtents.ExtentInD, candidate, idealT);
            }

            diagnostics?.AddBands(bandCenters.Count);

            for (int bandIdx = 0; bandIdx < bandCenters.Count; bandIdx++)
            {
                // The band index is later committed as the result's Layer.
                double d = bandCenters[bandIdx];
                diagnostics?.VisitBand();
                IReadOnlyList<double> tCandidates;
                using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.band-candidates"))
                {
                    tCandidates = BandSearch.FindCandidateTsAtBand(
                        zone,
                        _searchZoneEntries,
                        candidate.ElementId,
                        tagSize,
                        orientation,
                        tagExtents.ExtentInT,
                        tagExtents.ExtentInD,
                        d,
                        idealT,
                        profile,
                        forbiddenRegions,
                        outsideCenterSpan,
                        diagnostics);
                }

                diagnostics?.AddCandidateCenters(tCandidates.Count);
                if (tCandidates.Count == 0)
                {
                    continue;
                }

                for (int candidateIdx = 0; candidateIdx < tCandidates.Count; candidateIdx++)
                {
                    double t = tCandidates[candidateIdx];
                    PlacementAttempt? attempt;
                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.validate"))
                    {
                        // Full validation at (t, d): containment, collisions and, for outside
                        // zones, ownership and the host corridor. A null result means one of these
                        // checks rejected the point.
                        attempt = TryBuildValidPlacementAttempt(
                            zone,
                            tagSize,
                            resolvedOrientation,
                            candidate,
                            _searchZoneEntries,
                            t,
                            d,
                            profile,
                            outsideCenterSpan,
                            diagnostics);
                    }

                    if (!attempt.HasValue)
                    {
                        continue;
                    }

                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.relax"))
                    {
                        // Relaxation keeps t fixed and looks for a valid d nearer the preferred d.
                        // When it returns null, the coarse attempt stands.
                        attempt = RelaxPlacementTowardPreferredD(
                            zone,
                            tagSize,
                            resolvedOrientation,
                            candidate,
                            _searchZoneEntries,
                            tagExtents.ExtentInD,
                            bandCenters,
                            t,
                            attempt.Value,
                            profile,
                            outsideCenterSpan,
                            diagnostics) ?? attempt.Value;
                    }

                    using (AutoTagPerformanceDiagnosticsLogger.BeginTiming("placement.primary.search.commit"))
                    {
                        // Commits the first attempt that passed validation, carrying over its
                        // relaxed position and geometry.
                        PositionResult result = TryCommitPosition(
                            attempt.Value.Position,
                            attempt.Value.Geometry,
                            orientation,
                            bandIdx,
                            candidate,
                            zone,
                            profile.Mode);
                        if (result.Found)
                        {
                            diagnostics?.WriteResult(result, d, attempt.Value.D);
                            // Tracing runs after a successful commit and does not change the
                            // result.
                            TraceIfOffPreferredT(zone, tagSize, resolvedOrientation, candidate, _searchZoneEntries, idealT, t, attempt.Value.D, profile);
                            return result;
                        }
                    }
                }
            }
        }

        diagnostics?.WriteNotFound();
        return PositionResult.NotFound;
    }

    /// <summary>
    /// When tracing is enabled and the placed t differs from the preferred t by more than 1e-6,
    /// re-runs the collision check at the preferred t and logs what blocked it. The placed d is
    /// used in place of the band center, so only t differs from the committed placement.
    /// </summary>
    private void TraceIfOffPreferredT(
        IZone zone,
        TagSize tagSize,
        ResolvedTagOrientation resolvedOrientation,
        PlacementCandidate candidate,
        IReadOnlyList<SpatialEntry> zoneEntries,
        double preferredT,
        double placedT,
        double d,
        CollisionPaddingProfile profile)
    {
        // This cheap check comes first so that geometry and collision work is done only when a
        // trace will actually be written.
        if (!PlacementTraceLogger.Enabled || System.Math.Abs(placedT - preferredT) <= 1e-6)
        {
            return;
        }

        // Rebuild the geometry at the preferred T so the trace shows what *would* have happened.
        Point2D preferredCenter = zone.ToWorldPosition(preferredT, d);
        TagPlacementGeometry preferredGeometry = TagPlacementGeometryFactory.CreateTagPlacement(
            preferredCenter,
            tagSize,
            resolvedOrientation,
            zone);
        CollisionResult preferredResult = _collisionDetector.CheckWithEntries(
            preferredGeometry.Footprint,
            candidate.ElementId,
            zone.AllowOwnBodyOverlap,
            zoneEntries,
            candidate.CandidateId,
            profile);
        PlacementTraceLogger.PreferredPositionBlocked(candidate, zone, preferredT, placedT, d, preferredResult);
    }

    /// <summary>
    /// Moves a validated placement along d toward the zone's preferred d while keeping t fixed.
    /// Returns null when there is no preferred d, when the coarse d is already within 1e-6 of it,
    /// or when no d on the walk validates. Otherwise returns the attempt nearest preferredD that
    /// the walk and the bisection found.
    /// </summary>
    private PlacementAttempt? RelaxPlacementTowardPreferredD(
        IZone zone,
        TagSize tagSize,
        ResolvedTagOrientation resolvedOrientation,
        PlacementCandidate candidate,
        IReadOnlyList<SpatialEntry> zoneEntries,
        double tagExtentInD,
        IReadOnlyList<double> bandCenters,
        double t,
        PlacementAttempt coarseAttempt,
        CollisionPaddingProfile profile,
        OutsideZoneCenterSpan? outsideCenterSpan = null,
        PrimaryZoneSearchDiagnostics? diagnostics = null)
    {
        double preferredD = ResolvePreferredDForZone(zone, tagExtentInD, candidate, bandCenters);
        if (double.IsNaN(preferredD))
        {
            return null;
        }

        double coarseD = coarseAttempt.D;
        double delta = System.Math.Abs(coarseD - preferredD);
        if (delta <= 1e-6)
        {
            return null;
        }

        // The sign makes candidates move from preferredD toward coarseD. With coarse 40 and
        // preferred 100, the sign is -1 and the walk tries 100, 75, 50.
        double deltaSign = coarseD > preferredD ? 1.0 : -1.0;
        // Travel from the preferred d toward the coarse d and keep the first safe position found.
        // That gives bias a "best safe d inside this free band" role, without forcing it to win across a blocked intruder.
        double relaxation = System.Math.Min(25.0, delta);
        PlacementAttempt? bestAttempt = null;

        // Walks from preferredD toward coarseD in steps of at most 25 mm and keeps the first valid
        // position. The first try is preferredD itself. System.Math.Min clamps the last step onto
        // coarseD, and the 1e-6 slack lets an exact multiple of the step reach it. Example: delta
        // 60 tries offsets 0, 25 and 50, then stops because 75 is past 60. Delta 10 tries
        // preferredD, then coarseD.
        for (double offset = 0.0; offset <= delta + 1e-6; offset += relaxation)
        {
            double candidateD = preferredD + deltaSign * System.Math.Min(offset, delta);
            diagnostics?.RecordRelaxationAttempt();
            PlacementAttempt? attempt = TryBuildValidPlacementAttempt(
                zone,
                tagSize,
                resolvedOrientation,
                candidate,
                zoneEntries,
                t,
                candidateD,
                profile,
                outsideCenterSpan,
                diagnostics);
            if (!attempt.HasValue)
            {
                continue;
            }

            bestAttempt = attempt;
            break;
        }

        // The walk does not always reach coarseD. With delta 60 it stops at offset 50. A null here
        // leaves the caller with the coarse attempt, which had already validated.
        if (!bestAttempt.HasValue)
        {
            return null;
        }

        // The coarse scan is intentionally quantized by the 25 mm relaxation step, so the first success
        // found during preferred-first travel can still be several millimeters away from the best
        // nearby safe d. A short bounded bisection keeps the already established "first feasible band"
        // semantics, but removes that accidental stair-step on large shafts without rescanning the
        // whole zone or changing the broad-phase/query pipeline.
        double feasibleD = bestAttempt.Value.D;
        // Bisection runs between the first feasible d and preferredD. For example, with preferred
        // 0 and first success at 25, it tests 12.5; if that is blocked it tests 18.75, and so on,
        // ending at a valid d within about 0.1 mm of the boundary it found.
        double blockedD = preferredD;
        for (int refinementStep = 0; refinementStep < BandRelaxationRefinementIterations; refinementStep++)
        {
            double candidateD = (feasibleD + blockedD) / 2.0;
            diagnostics?.RecordRelaxationAttempt();
            PlacementAttempt? refinedAttempt = TryBuildValidPlacementAttempt(
                zone,
                tagSize,
                resolvedOrientation,
                candidate,
                zoneEntries,
                t,
                candidateD,
                profile,
                outsideCenterSpan,
                diagnostics);
            if (!refinedAttempt.HasValue)
            {
                blockedD = candidateD;
                continue;
            }

            feasibleD = candidateD;
            bestAttempt = refinedAttempt;
        }

        return bestAttempt;
    }

    /// <summary>
    /// Returns NaN when there are no bands, which tells relaxation to skip. Outside zones take the
    /// first band center. Inside zones take the biased preferred d, clamped to the room for tag
    /// centers.
    /// </summary>
    private double ResolvePreferredDForZone(
        IZone zone,
        double tagExtentInD,
        PlacementCandidate candidate,
        IReadOnlyList<double> bandCenters)
    {
        if (bandCenters.Count == 0)
        {
            return double.NaN;
        }

        if (!zone.AllowOwnBodyOverlap)
        {
            return bandCenters[0];
        }

        return ResolvePreferredInsideD(zone, tagExtentInD, candidate);
    }

    /// <summary>
    /// Checks run from cheapest to most specific: containment, collisions against the broad-phase
    /// entries, and then, for outside zones only, tag ownership and the host-facing corridor. The
    /// first failure is recorded in diagnostics and returns null. On success the attempt keeps the
    /// center, d and footprint for the commit.
    /// </summary>
    private PlacementAttempt? TryBuildValidPlacementAttempt(
        IZone zone,
        TagSize tagSize,
        ResolvedTagOrientation resolvedOrientation,
        PlacementCandidate candidate,
        IReadOnlyList<SpatialEntry> zoneEntries,
        double t,
        double d,
        CollisionPaddingProfile profile,
        OutsideZoneCenterSpan? outsideCenterSpan,
        PrimaryZoneSearchDiagnostics? diagnostics = null)
    {
        diagnostics?.RecordValidationAttempt();
        Point2D center = zone.ToWorldPosition(t, d);
        TagPlacementGeometry tagPlacement = TagPlacementGeometryFactory.CreateTagPlacement(
            center,
            tagSize,
            resolvedOrientation,
            zone);

        // Outside zones test only that the center's t lies within the center span. Inside zones
        // require the whole footprint to be contained by the zone.
        if (outsideCenterSpan is not null)
        {
            OutsideZoneCenterSpan resolvedOutsideCenterSpan = outsideCenterSpan;
            if (!IsOutsideCenterAllowed(zone, center, resolvedOutsideCenterSpan))
            {
                diagnostics?.RecordContainmentReject();
                return null;
            }
        }
        else if (!zone.ContainsTag(tagPlacement.Footprint))
        {
            diagnostics?.RecordContainmentReject();
            return null;
        }

        CollisionResult result = _collisionDetector.CheckWithEntries(
            tagPlacement.Footprint,
            candidate.ElementId,
            zone.AllowOwnBodyOverlap,
            zoneEntries,
            candidate.CandidateId,
            profile);
        if (!result.IsClear)
        {
            diagnostics?.RecordCollisionReject(result);
            return null;
        }

        // Ownership and corridor checks apply only when an outside center span exists.
        if (outsideCenterSpan is not null)
        {
            OutsideZoneCenterSpan resolvedOutsideCenterSpan = outsideCenterSpan;
            OwnershipVerdict ownershipVerdict = _ownershipJudge.Judge(
                tagPlacement.Footprint,
                candidate.Geometry);
            // An own-host facing guard is only allowed to step aside when the tag already sits
            // materially beyond the host combustible face. If ownership is ambiguous, the host
            // guard must keep priority and block the placement as usual.
            if (!ownershipVerdict.IsClear
                && !candidate.Geometry.Semantics.IsExemptFromTagOwnership)
            {
                diagnostics?.RecordOwnershipReject(ownershipVerdict);
                return null;
            }

            // The corridor runs from a point the host-facing resolver derives from the host
            // geometry toward the tag center.
            Point2D corridorStart = OutsideZoneHostFacingSpanResolver.ResolveCorridorStart(
                zone,
                candidate.Geometry,
                center,
                resolvedOutsideCenterSpan.HostCenter);
            // The last argument is true when the host gap is within the ownership margin. With a
            // 50 mm margin, a 30 mm gap passes true and a 60 mm gap passes false.
            OutsideZoneCorridorCheckResult corridorResult = _outsideCorridorChecker.Check(
                corridorStart,
                center,
                candidate.Geometry,
                ownershipVerdict.HostGapMm <= _settings.OwnershipMarginMm);
            if (!corridorResult.IsClear)
            {
                diagnostics?.RecordCorridorReject(corridorResult.Blocker);
                return null;
            }
        }

        return new PlacementAttempt(center, d, tagPlacement);
    }

    /// <summary>
    /// Projects the world center back to local coordinates, ignores d, and accepts t within the
    /// span widened by 0.001 mm on each side. For a span of 100 to 400, t of 99.9995 passes and
    /// 99.998 fails.
    /// </summary>
    private static bool IsOutsideCenterAllowed(
        IZone zone,
        Point2D tagCenter,
        OutsideZoneCenterSpan centerSpan)
    {
        (double center_t, _) = ZoneCoordinateProjection.ToLocalCoordinates(zone, tagCenter);
        return center_t >= centerSpan.MinT - OutsideCenterContainmentEpsilonMm
            && center_t <= centerSpan.MaxT + OutsideCenterContainmentEpsilonMm;
    }

    /// <summary>
    /// D is stored next to the world position because relaxation and diagnostics compare d values,
    /// and recovering d from the world point would require a projection.
    /// </summary>
    private readonly record struct PlacementAttempt(
        Point2D Position,
        double D,
        TagPlacementGeometry Geometry);

    /// <summary>
    /// Picks the broad-phase rectangle for one of three cases. Outside zones cover the center span
    /// and every orientation's bands. Inside-center-depth zones cover each orientation's whole
    /// range of centers. Any other zone uses its region inflated by the largest padding.
    /// </summary>
    private Rect2D BuildZoneQueryRegion(
        IZone zone,
        TagSize tagSize,
        PlacementCandidate candidate,
        IReadOnlyList<ResolvedTagOrientation> orientations,
        double idealT,
        CollisionPaddingProfile profile,
        OutsideZoneCenterSpan? outsideCenterSpan)
    {
        if (outsideCenterSpan is not null)
        {
            // The largest t and d extents across orientations are used, so one rectangle covers
            // every orientation. Only the minimum and maximum of the combined band list matter, so
            // duplicate band centers do no harm.
            double maxExtentInT = 0.0;
            double maxExtentInD = 0.0;
            var bandCenters = new List<double>();
            if (orientations.Count == 0)
            {
                // With no orientations, width is taken along t and height along d.
                maxExtentInT = tagSize.WidthMm;
                maxExtentInD = tagSize.HeightMm;
                bandCenters.AddRange(BuildOutsideZoneBandCenters(zone, maxExtentInD, candidate));
            }
            else
            {
                foreach (ResolvedTagOrientation orientation in orientations)
                {
                    ProjectedTagExtents extents = TagPlacementGeometryFactory.ResolveProjectedTagExtents(
                        tagSize,
                        orientation,
                        zone);
                    maxExtentInT = System.Math.Max(maxExtentInT, extents.ExtentInT);
                    maxExtentInD = System.Math.Max(maxExtentInD, extents.ExtentInD);
                    bandCenters.AddRange(GetBandCentersForZone(zone, extents.ExtentInD, candidate, idealT));
                }
            }

            return BuildOutsideQueryRegion(zone, outsideCenterSpan, bandCenters, maxExtentInT, maxExtentInD, profile);
        }

        return zone is IInsideCenterDepthZone insideDepthZone
            ? BuildInsideCenterQueryRegion(zone, insideDepthZone, tagSize, orientations, profile)
            : zone.Region.Inflate(profile.MaximumPaddingMm);
    }

    /// <summary>
    /// Starts from the zone region inflated by the largest padding and widens it to cover, for each
    /// orientation, every tag center between the inside and outside d bounds and across the allowed
    /// t centers, grown by half the tag size plus padding. With no orientations, both width-height
    /// assignments are covered.
    /// </summary>
    private static Rect2D BuildInsideCenterQueryRegion(
        IZone zone,
        IInsideCenterDepthZone insideDepthZone,
        TagSize tagSize,
        IReadOnlyList<ResolvedTagOrientation> orientations,
        CollisionPaddingProfile profile)
    {
        double outerPadding = profile.MaximumPaddingMm;
        Rect2D queryRegion = zone.Region.Inflate(outerPadding);
        var orientationGeometries = orientations.Count == 0
            ? [ (Width: tagSize.WidthMm, Height: tagSize.HeightMm), (Width: tagSize.HeightMm, Height: tagSize.WidthMm) ]
            : orientations.Select(orientation =>
            {
                ProjectedTagExtents extents = TagPlacementGeometryFactory.ResolveProjectedTagExtents(
                    tagSize,
                    orientation,
                    zone);
                return (Width: extents.ExtentInT, Height: extents.ExtentInD);
            }).ToArray();

        foreach (var orientationGeometry in orientationGeometries)
        {
            // Stress scenes showed a regression if we keep only the per-orientation hull: when the
            // preferred T window is temporarily shrunk by obstacles, the free band can live anywhere
            // between the inside and outside bounds, so the broad phase must cover that whole interval
            // instead of only the previously established preferred T positions.
            (double insideBoundD, double outsideBoundD) = insideDepthZone.ResolveInsideCenterDRange(orientationGeometry.Height);
            // The default center range keeps the whole tag within T_min to T_max. For T from 0 to
            // 1000 and width 200, centers run from 100 to 900.
            double minTCenter = zone.T_min + orientationGeometry.Width / 2.0;
            double maxTCenter = zone.T_max - orientationGeometry.Width / 2.0;
            // Variable-band zones supply their own center ranges at the two d bounds. The widest
            // span across these ranges replaces the default only when at least one range exists.
            if (zone is IVariableBandZone variableBandZone)
            {
                var boundaryRanges = variableBandZone.ResolveCenterRangesAtBand(
                    insideBoundD,
                    orientationGeometry.Width,
                    orientationGeometry.Height)
                    .Concat(variableBandZone.ResolveCenterRangesAtBand(
                        outsideBoundD,
                        orientationGeometry.Width,
                        orientationGeometry.Height))
                    .ToArray();
                if (boundaryRanges.Length > 0)
                {
                    minTCenter = boundaryRanges.Min(range => range.Min);
                    maxTCenter = boundaryRanges.Max(range => range.Max);
                }
            }
            double extentT = orientationGeometry.Width / 2.0 + outerPadding;
            double extentD = orientationGeometry.Height / 2.0 + outerPadding;
            // The corners are converted to world space before the bounding box is taken, because
            // the zone's axes may be rotated relative to the world axes.
            Rect2D tagOnly = AabbOf(
                zone.ToWorldPosition(minTCenter - extentT, insideBoundD - extentD),
                zone.ToWorldPosition(maxTCenter + extentT, insideBoundD - extentD),
                zone.ToWorldPosition(maxTCenter + extentT, outsideBoundD + extentD),
                zone.ToWorldPosition(minTCenter - extentT, outsideBoundD + extentD));
            queryRegion = new Rect2D(
                System.Math.Min(queryRegion.MinX, tagOnly.MinX),
                System.Math.Min(queryRegion.MinY, tagOnly.MinY),
                System.Math.Max(queryRegion.MaxX, tagOnly.MaxX),
                System.Math.Max(queryRegion.MaxY, tagOnly.MaxY));
        }

        return queryRegion;
    }

    /// <summary>
    /// The t range is the center span widened by half the tag extent and the padding. For a span of
    /// 100 to 400, an extent of 200 and padding 10, it runs from -10 to 510. The d range covers the
    /// band centers the same way, or the whole zone depth when there are no bands.
    /// </summary>
    private static Rect2D BuildOutsideQueryRegion(
        IZone zone,
        OutsideZoneCenterSpan centerSpan,
        IReadOnlyList<double> bandCenters,
        double tagExtentInT,
        double tagExtentInD,
        CollisionPaddingProfile profile)
    {
        double halfExtentT = tagExtentInT / 2.0;
        double halfExtentD = tagExtentInD / 2.0;
        double outerPadding = profile.MaximumPaddingMm;
        double minT = centerSpan.MinT - halfExtentT - outerPadding;
        double maxT = centerSpan.MaxT + halfExtentT + outerPadding;
        double minD;
        double maxD;
        if (bandCenters.Count == 0)
        {
            minD = zone.D_min - halfExtentD - outerPadding;
            maxD = zone.D_max + halfExtentD + outerPadding;
        }
        else
        {
            minD = bandCenters.Min() - halfExtentD - outerPadding;
            maxD = bandCenters.Max() + halfExtentD + outerPadding;
        }

        Point2D minTMinDCorner = zone.ToWorldPosition(minT, minD);
        Point2D maxTMinDCorner = zone.ToWorldPosition(maxT, minD);
        Point2D maxTMaxDCorner = zone.ToWorldPosition(maxT, maxD);
        Point2D minTMaxDCorner = zone.ToWorldPosition(minT, maxD);
        return AabbOf(minTMinDCorner, maxTMinDCorner, maxTMaxDCorner, minTMaxDCorner);
    }

    /// <summary>
    /// Smallest axis-aligned rectangle containing the four points, in whatever order they are
    /// given.
    /// </summary>
    private static Rect2D AabbOf(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        double minX = System.Math.Min(System.Math.Min(a.X, b.X), System.Math.Min(c.X, d.X));
        double maxX = System.Math.Max(System.Math.Max(a.X, b.X), System.Math.Max(c.X, d.X));
        double minY = System.Math.Min(System.Math.Min(a.Y, b.Y), System.Math.Min(c.Y, d.Y));
        double maxY = System.Math.Max(System.Math.Max(a.Y, b.Y), System.Math.Max(c.Y, d.Y));
        return new Rect2D(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Builds a found result. The rotation comes from TagWriteOrientationResolver rather than from
    /// the footprint geometry, the band index becomes Layer, and ReferenceSegmentIndex is set only
    /// for flex-duct segment zones and is null otherwise.
    /// </summary>
    private PositionResult TryCommitPosition(
        Point2D position,
        TagPlacementGeometry tagPlacement,
        TagOrientation orientation,
        int layer,
        PlacementCandidate candidate,
        IZone zone,
        CollisionPaddingMode paddingMode)
    {
        // The committed rotation depends on the host geometry attached to the candidate and
        // the current zone's primary axis.
        TagWriteOrientationState writeOrientationState = TagWriteOrientationResolver.Resolve(
            tagPlacement.RotationRadians,
            orientation,
            zone,
            candidate,
            _visualFrame);

        // The measurement rotation correction is copied straight from the candidate.
        return new PositionResult(
            Found: true,
            Position: position,
            Orientation: orientation,
            RotationRadians: writeOrientationState.RotationRadians,
            MeasurementRotationCorrectionRadians: candidate.MeasurementRotationCorrectionRadians,
            Footprint: tagPlacement.Footprint,
            Layer: layer,
            ZoneType: zone.TypeName,
            ReferenceSegmentIndex: (zone as FlexDuctSegmentZone)?.SegmentIndex,
            ChosenDirection: zone.Direction,
            SkipViewReadabilityFlip: writeOrientationState.SkipViewReadabilityFlip,
            ReadableAngleMode: writeOrientationState.ReadableAngleMode,
            PaddingMode: paddingMode);
    }

    /// <summary>
    /// The first call creates the cache, using expectedEntries as a size hint. Later calls only
    /// reset it with the new polygon, so after that the entry count is not passed on.
    /// </summary>
    private BandSearch.ForbiddenRegionCache ResetForbiddenRegionCache(
        IReadOnlyList<Point2D> centeredTagPolygon,
        int expectedEntries)
    {
        if (_forbiddenRegionCache is null)
        {
            _forbiddenRegionCache = new BandSearch.ForbiddenRegionCache(centeredTagPolygon, expectedEntries);
            return _forbiddenRegionCache;
        }

        // Reusing the cache shell keeps one cache instance plus its backing lists alive
        // across the band/t loop. `Reset(...)` still recomputes the forbidden intervals for each new
        // zone/orientation, but it no longer pays for allocating a fresh cache object + backing lists.
        _forbiddenRegionCache.Reset(centeredTagPolygon);
        return _forbiddenRegionCache;
    }

    /// <summary>
    /// Same filtered query as Search, but into a new list, for diagnosis.
    /// </summary>
    private List<SpatialEntry> QueryZoneEntries(Rect2D queryRegion)
    {
        var zoneEntries = new List<SpatialEntry>();
        QueryZoneEntriesInto(queryRegion, zoneEntries);
        return zoneEntries;
    }

    private void QueryZoneEntriesInto(Rect2D queryRegion, List<SpatialEntry> entries)
    {
        _collisionDetector.SpatialIndex.QueryInto(queryRegion, entries);
        // Zone-facing spatial queries are intentionally conservative and return every entry that touches the
        // same tile neighborhood as the requested region, so keep only the entries near the region itself.
        entries.RemoveAll(entry => !IsEntryRelevantForZoneBroadPhase(entry, queryRegion, _settings));
    }

    /// <summary>
    /// Annotation entries always pass, wherever they are. Other entries pass when their bounding
    /// box meets the query region grown by the model-geometry padding.
    /// </summary>
    private static bool IsEntryRelevantForZoneBroadPhase(SpatialEntry entry, Rect2D zoneRegion, GlobalPlacementSettings settings)
    {
        if (entry.IsAnnotation)
        {
            return true;
        }

        return entry.BoundingBox.Intersects(zoneRegion.Inflate(settings.ModelGeometryPaddingMm));
    }

    /// <summary>
    /// Formats a placed tag as its content type, zone, layer and rectangle in one string.
    /// </summary>
    private static string BuildSiblingSummary(PlacedTag sibling)
    {
        return $"{sibling.PlacementContentType}@zone={sibling.PlacedInZone}/layer={sibling.Layer}/rect={sibling.TagRect}";
    }

    /// <summary>
    /// Precedence: an outside center span selects the outside ideal t; otherwise a horizontal
    /// content-type bias in the candidate's convention selects a zone end; otherwise the zone
    /// computes an ideal t from sibling tags and the intra-tag padding.
    /// </summary>
    private double ResolveIdealTForZone(
        IZone zone,
        PlacementCandidate candidate,
        IReadOnlyList<PlacedTag> siblingTags,
        OutsideZoneCenterSpan? outsideCenterSpan,
        double tagExtentInT)
    {
        if (outsideCenterSpan is not null)
        {
            return ResolveOutsideIdealT(
                zone,
                outsideCenterSpan,
                tagExtentInT);
        }

        if (candidate.Convention.ContentTypeBias is { } bias
            && bias.TryGetValue(candidate.PlacementContentType, out PlacementBias placementBias))
        {
            return ResolveBiasedT(zone, placementBias.Horizontal, candidate);
        }

        return zone.ComputeIdealT(siblingTags, _settings.IntraTagPaddingMm);
    }

    /// <summary>
    /// Flex-duct start and end anchors pin t to the start or end of the span. Apex zones clamp
    /// their apex into the span. Duct above and below zones lean toward one end. Every other zone
    /// takes the middle of the span.
    /// </summary>
    private double ResolveOutsideIdealT(
        IZone zone,
        OutsideZoneCenterSpan centerSpan,
        double tagExtentInT)
    {
        if (zone is FlexDuctSegmentZone { AnchorKind: FlexDuctZoneAnchorKind.StartEndpoint })
        {
            return centerSpan.MinT;
        }

        if (zone is FlexDuctSegmentZone { AnchorKind: FlexDuctZoneAnchorKind.EndEndpoint })
        {
            return centerSpan.MaxT;
        }

        if (zone is IApexCenteredZone apexCenteredZone)
        {
            return ClampToRange(apexCenteredZone.ApexCenterT, centerSpan.MinT, centerSpan.MaxT);
        }

        double biasedMidT = (centerSpan.MinT + centerSpan.MaxT) * 0.5;
        if (zone is not DuctAboveZone and not DuctBelowZone)
        {
            return biasedMidT;
        }

        // The lean starts at the zone end on the canonical side, with the tag just inside, and
        // never goes past the span middle. With T from -500 to 500, tag 200, span -300 to 300 and
        // a positive match, -400 is chosen, then clamped to -300.
        double tagHalfT = tagExtentInT / 2.0;
        bool anchorAtPreferredPositiveSide = BuildCanonicalBiasFrame(zone).StoredPositiveTMatchesCanonicalPrimary;
        double desiredT = anchorAtPreferredPositiveSide ? zone.T_min + tagHalfT : zone.T_max - tagHalfT;
        return ClampToRange(
            anchorAtPreferredPositiveSide ? System.Math.Min(desiredT, biasedMidT) : System.Math.Max(desiredT, biasedMidT),
            centerSpan.MinT,
            centerSpan.MaxT);
    }

    private IReadOnlyList<double> GetBandCentersForZone(
        IZone zone,
        double tagExtentInD,
        PlacementCandidate candidate,
        double idealT)
    {
        // Inside zones get bands ordered around a preferred d. Outside zones get them from the
        // band resolver.
        return zone.AllowOwnBodyOverlap
            ? BuildInsideZoneBandCenters(zone, tagExtentInD, candidate, idealT)
            : BuildOutsideZoneBandCenters(zone, tagExtentInD, candidate);
    }

    private IReadOnlyList<double> BuildOutsideZoneBandCenters(
        IZone zone,
        double tagExtentInD,
        PlacementCandidate candidate)
    {
        // The host offset comes from settings for this particular candidate.
        return OutsideZoneBandCenterResolver.Build(
            zone,
            tagExtentInD,
            _settings.ResolveOutsideHostOffsetMm(candidate));
    }

    /// <summary>
    /// Returns no bands when the tag is deeper than the room available for its center, so every
    /// inside search in this zone skips to the next orientation.
    /// </summary>
    private IReadOnlyList<double> BuildInsideZoneBandCenters(
        IZone zone,
        double tagExtentInD,
        PlacementCandidate candidate,
        double idealT)
    {
        (double minCenterD, double maxCenterD) = ResolveInsideCenterDRange(zone, tagExtentInD);
        if (minCenterD > maxCenterD)
        {
            return [];
        }

        double preferredD = ResolvePreferredInsideD(zone, tagExtentInD, candidate);
        return BuildOrderedInsideBandCenters(minCenterD, maxCenterD, preferredD);
    }

    /// <summary>
    /// Tries the preferred band first, then bands nearer the center, and on equal ties prefers the
    /// larger d.
    /// </summary>
    private static IReadOnlyList<double> BuildOrderedInsideBandCenters(
        double minCenterD,
        double maxCenterD,
        double preferredD)
    {
        double centerD = (minCenterD + maxCenterD) / 2.0;
        // Zones whose room crossing varies with `t` must keep bands that can still discover the wider
        // room fits elsewhere in the same free interval. When the preferred band only has an obstruction-
        // shrunk fit, a pure "preferred ± step" scan can exhaust without ever reaching a location where
        // room containment becomes the only binding rule again. Start with a compact coverage grid that
        // is guaranteed to reach both vertical extremes, then still keep preferred/center anchors first.
        int coverageAnchorCount = ResolveInsideCoverageAnchorCount(minCenterD, maxCenterD);
        List<double> candidateAnchors = BuildInsideCoverageAnchors(minCenterD, maxCenterD, coverageAnchorCount);
        AppendDistinctBandCenter(candidateAnchors, centerD);
        AppendDistinctBandCenter(candidateAnchors, preferredD);
        return candidateAnchors
            .OrderBy(anchor => System.Math.Abs(anchor - preferredD))
            .ThenBy(anchor => System.Math.Abs(anchor - centerD))
            .ThenByDescending(anchor => anchor)
            .ToList();
    }

    /// <summary>
    /// One anchor for a zero-width range. Otherwise the count is max(2, ceil(span / 20)) + 1: a 50
    /// mm span gives 4 anchors and a 10 mm span gives 3.
    /// </summary>
    private static int ResolveInsideCoverageAnchorCount(double minCenterD, double maxCenterD)
    {
        double availableSpanD = maxCenterD - minCenterD;
        if (availableSpanD <= 1e-6)
        {
            return 1;
        }

        // Scale the anchor count against a nominal 20 mm step so the broad phase covers most of the
        // free `D` interval before the bounded local relaxation cleans up the band at preferredD.
        return System.Math.Max(2, (int)System.Math.Ceiling(availableSpanD / 20.0)) + 1;
    }

    /// <summary>
    /// Anchors are evenly spaced from minCenterD to maxCenterD. The last is set to exactly
    /// maxCenterD so rounding cannot leave it short. Four anchors over 0 to 50 give 0, 16.67, 33.33
    /// and 50.
    /// </summary>
    private static List<double> BuildInsideCoverageAnchors(
        double minCenterD,
        double maxCenterD,
        int anchorCount)
    {
        if (anchorCount <= 1)
        {
            return [minCenterD];
        }

        double step = (maxCenterD - minCenterD) / (anchorCount - 1);
        var anchors = new List<double>(anchorCount);
        for (int index = 0; index < anchorCount; index++)
        {
            double candidate = index == anchorCount - 1
                ? maxCenterD
                : minCenterD + index * step;
            AppendDistinctBandCenter(anchors, candidate);
        }

        return anchors;
    }

    /// <summary>
    /// Adds candidate only if no existing center lies within 0.001 mm of it. The scan is linear,
    /// which suits these short lists.
    /// </summary>
    private static void AppendDistinctBandCenter(List<double> bandCenters, double candidate)
    {
        foreach (double existing in bandCenters)
        {
            if (System.Math.Abs(existing - candidate) <= OutsideCenterContainmentEpsilonMm)
            {
                return;
            }
        }

        bandCenters.Add(candidate);
    }

    /// <summary>
    /// For plain zones, the center range keeps the whole tag within D_min to D_max. For D from -100
    /// to 100 and a 60 mm tag, centers run from -70 to 70.
    /// </summary>
    private static (double minCenterD, double maxCenterD) ResolveInsideCenterDRange(
        IZone zone,
        double tagExtentInD)
    {
        if (zone is not IInsideCenterDepthZone insideDepthZone)
        {
            return (zone.D_min + tagExtentInD / 2.0, zone.D_max - tagExtentInD / 2.0);
        }

        // Rectangle zones use one constant room band, but noded pipes and similar runs can vary the
        // allowable centerline D with `t`. Keeping the band-resolution on the zone contract prevents
        // the placement search from treating that variable width as one fixed midpoint-for-all-`t`
        // interval and then rejecting every `t` that needs a shifted safe band.
        return insideDepthZone.ResolveInsideCenterDRange(tagExtentInD);
    }

    /// <summary>
    /// Returns 0 when the tag cannot fit. Otherwise it starts at d of 0, replaces that with a zone
    /// end if the convention has a vertical bias, and clamps the result to the center range. For a
    /// range of -70 to 70 and a Top bias resolving to 100, the result is 70.
    /// </summary>
    private double ResolvePreferredInsideD(
        IZone zone,
        double tagExtentInD,
        PlacementCandidate candidate)
    {
        (double minCenterD, double maxCenterD) = ResolveInsideCenterDRange(zone, tagExtentInD);
        if (minCenterD > maxCenterD)
        {
            return 0.0;
        }

        double preferredD = 0.0;
        if (candidate.Convention.ContentTypeBias is { } bias
            && bias.TryGetValue(candidate.PlacementContentType, out PlacementBias placementBias))
        {
            preferredD = ResolveBiasedD(zone, placementBias.Vertical, candidate);
        }

        return ClampToRange(preferredD, minCenterD, maxCenterD);
    }

    private static double ClampToRange(double value, double min, double max)
    {
        return FrameworkCompatibility.Clamp(value, min, max);
    }

    /// <summary>
    /// Center maps to t of 0. Left and Right map to T_min or T_max, depending on whether the zone's
    /// positive t agrees with the canonical readable primary axis, so the same bias names the same
    /// side on screen whichever way the zone was stored.
    /// </summary>
    private double ResolveBiasedT(IZone zone, HorizontalPlacementBias horizontalBias, PlacementCandidate candidate)
    {
        if (horizontalBias == HorizontalPlacementBias.Center)
        {
            return 0.0;
        }

        BiasFrameDiagnostics biasFrame = BuildCanonicalBiasFrame(zone);
        double resolvedT = horizontalBias switch
        {
            HorizontalPlacementBias.Left => biasFrame.StoredPositiveTMatchesCanonicalPrimary ? zone.T_min : zone.T_max,
            HorizontalPlacementBias.Right => biasFrame.StoredPositiveTMatchesCanonicalPrimary ? zone.T_max : zone.T_min,
            _ => 0.0
        };

        // This endpoint label is only passed to LogBiasResolution and does not affect the returned
        // value.
        string resolvedEndpoint = horizontalBias switch
        {
            HorizontalPlacementBias.Left => biasFrame.StoredPositiveTMatchesCanonicalPrimary ? "T_min" : "T_max",
            HorizontalPlacementBias.Right => biasFrame.StoredPositiveTMatchesCanonicalPrimary ? "T_max" : "T_min",
            _ => "Center"
        };

        LogBiasResolution(
            zone,
            candidate,
            "T",
            horizontalBias.ToString(),
            biasFrame,
            resolvedEndpoint,
            resolvedT,
            zone.T_min,
            zone.T_max);

        return resolvedT;
    }

    /// <summary>
    /// Same mapping as ResolveBiasedT but along d against the canonical secondary axis. The
    /// zone-end value returned here is clamped later by ResolvePreferredInsideD.
    /// </summary>
    private double ResolveBiasedD(IZone zone, VerticalPlacementBias verticalBias, PlacementCandidate candidate)
    {
        if (verticalBias == VerticalPlacementBias.Center)
        {
            return 0.0;
        }

        BiasFrameDiagnostics biasFrame = BuildCanonicalBiasFrame(zone);
        double resolvedD = verticalBias switch
        {
            VerticalPlacementBias.Bottom => biasFrame.StoredPositiveDMatchesCanonicalSecondary ? zone.D_min : zone.D_max,
            VerticalPlacementBias.Top => biasFrame.StoredPositiveDMatchesCanonicalSecondary ? zone.D_max : zone.D_min,
            _ => 0.0
        };

        string resolvedEndpoint = verticalBias switch
        {
            VerticalPlacementBias.Bottom => biasFrame.StoredPositiveDMatchesCanonicalSecondary ? "D_min" : "D_max",
            VerticalPlacementBias.Top => biasFrame.StoredPositiveDMatchesCanonicalSecondary ? "D_max" : "D_min",
            _ => "Center"
        };

        LogBiasResolution(
            zone,
            candidate,
            "D",
            verticalBias.ToString(),
            biasFrame,
            resolvedEndpoint,
            resolvedD,
            zone.D_min,
            zone.D_max);

        return resolvedD;
    }

    /// <summary>
    /// Keeps the stored and canonical axes for reporting. Only the two sign flags affect placement
    /// in this class.
    /// </summary>
    private readonly record struct BiasFrameDiagnostics(
        Vector2D StoredPrimaryAxis,
        Vector2D StoredSecondaryAxis,
        Vector2D CanonicalPrimaryAxis,
        Vector2D CanonicalSecondaryAxis,
        bool StoredPositiveTMatchesCanonicalPrimary,
        bool StoredPositiveDMatchesCanonicalSecondary);

    private BiasFrameDiagnostics BuildCanonicalBiasFrame(IZone zone)
    {
        // Bias semantics must match placement execution, which always resolves zone geometry through
        // the shared readable-view frame. Using raw Revit axes here makes callers think they requested
        // one vertical/horizontal meaning while the placer actually executed another one.
        ReadableAxisResolution readablePrimaryAxisResolution = PlacementSemanticFrameResolver.NormalizeReadableModelAxisInView(
            zone.PrimaryAxisDirection,
            _visualFrame.ScreenRightAxis,
            _visualFrame.ScreenUpAxis);
        // The canonical secondary axis is the readable primary axis turned 90 degrees
        // counterclockwise.
        Vector2D canonicalPrimaryAxis = readablePrimaryAxisResolution.ReadableModelAxis;
        Vector2D canonicalSecondaryAxis = canonicalPrimaryAxis.Rotate90CCW();

        // This report is intentionally about *bias sign* only, not final screen direction. For
        // vertical levels the shared readable orientation may still flip the whole primary axis
        // somewhere else, and that global flip is supposed to preserve Left/Right vs Top/Bottom.
        bool positiveTIsCanonicalPrimary = zone.PrimaryAxisDirection.DotProduct(canonicalPrimaryAxis) >= 0.0;
        // A dot product of exactly 0 counts as matching, so an axis perpendicular to its canonical
        // counterpart keeps the stored sign.
        bool positiveDIsCanonicalSecondary = zone.SecondaryAxisDirection.DotProduct(canonicalSecondaryAxis) >= 0.0;

        return new BiasFrameDiagnostics(
            zone.PrimaryAxisDirection,
            zone.SecondaryAxisDirection,
            canonicalPrimaryAxis,
            canonicalSecondaryAxis,
            positiveTIsCanonicalPrimary,
            positiveDIsCanonicalSecondary);
    }

    private static void LogBiasResolution(
        IZone zone,
        PlacementCandidate candidate,
        string axis,
        string requestedBias,
        BiasFrameDiagnostics biasFrame,
        string resolvedEndpoint,
        double resolvedValue,
        double minBound,
        double maxBound)
    {
    }

    /// <summary>
    /// Converts radians to degrees, so π/2 gives 90.
    /// </summary>
    private static double RadiansToDegrees(double radians)
    {
        return radians * (180.0 / System.Math.PI);
    }
}
