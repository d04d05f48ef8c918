/*
 * Places every tag of one duct host inside the duct body. It first builds a strict zone and a
 * zero-inset relaxed zone from the first candidate's convention, a readable coordinate frame, and
 * an orientation and extents for each candidate. It then hands these to
 * DuctInsideTagLayoutPlanner, which calls back into TryBuildAcceptedTag for each trial cell. That
 * callback turns the cell's T/D coordinates into a world-positioned tag and checks it against a
 * zone and the crop boundary. Accepted tags are written into the shared spatial index only after
 * planning ends, and failed items are returned as their candidates.
 */
using System.Diagnostics;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Placement;

internal sealed class DuctInsideTagAlignmentPass
{
  private readonly GlobalPlacementSettings _settings;
  /// <summary>
  /// Read in CollectExternalEntries for obstacles and written in PlaceHost with accepted tags, so
  /// this pass mutates the index it is given.
  /// </summary>
  private readonly SpatialIndex _spatialIndex;
  /// <summary>
  /// Built with the same visual frame that orientation and the semantic frame use, so zones and
  /// readable axes share one screen reference.
  /// </summary>
  private readonly ZoneFactory _zoneFactory;
  private readonly DuctInsideLayoutProfile _layout;
  private readonly OverflowVisualFrame _visualFrame;
  private readonly PlacementCropBoundary _cropBoundary;

  /// <summary>
  /// Convenience overload that wraps a plain rectangle in a PlacementCropBoundary before
  /// delegating.
  /// </summary>
  internal DuctInsideTagAlignmentPass(
      GlobalPlacementSettings settings,
      SpatialIndex spatialIndex,
      OverflowVisualFrame visualFrame,
      Rect2D cropBoundary,
      DuctInsideLayoutProfile layout)
    : this(settings, spatialIndex, visualFrame, PlacementCropBoundary.FromRect(cropBoundary), layout)
  {
  }

  internal DuctInsideTagAlignmentPass(
      GlobalPlacementSettings settings,
      SpatialIndex spatialIndex,
      OverflowVisualFrame visualFrame,
      PlacementCropBoundary cropBoundary,
      DuctInsideLayoutProfile layout)
  {
    _settings = settings;
    _spatialIndex = spatialIndex;
    _zoneFactory = new ZoneFactory(settings, visualFrame: visualFrame);
    _visualFrame = visualFrame;
    // Only the crop boundary and layout profile are null-checked here; settings, spatial index and
    // visual frame are stored as given.
    _cropBoundary = cropBoundary ?? throw new ArgumentNullException(nameof(cropBoundary));
    _layout = layout ?? throw new ArgumentNullException(nameof(layout));
  }

  // -------------------------------------------------------------------------
  // 主要公开入口
  // -------------------------------------------------------------------------

  internal DuctInsidePlacementResult PlaceHost(
      IReadOnlyList<PlacementCandidate> hostCandidates)
  {
    var candidatePreparationTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
        "placement.primary.inside.setup");
    // Precondition: hostCandidates must be non-empty, or this index throws. The first candidate's
    // convention and host alone define both zones and the frame for the whole group.
    var primaryCandidate = hostCandidates[0];
    // The strict zone keeps the convention's inside inset, while the relaxed zone overrides the
    // inset to 0 and so spans the full inside of the host.
    var strictZone = BuildDuctInsideZone(primaryCandidate, insideHostInsetOverrideMm: null);
    var relaxedZone = BuildDuctInsideZone(primaryCandidate, insideHostInsetOverrideMm: 0);
    var frame = BuildSemanticFrame(strictZone);
    var alignmentItems = BuildAlignmentItems(hostCandidates, relaxedZone);
    var group = new AlignmentGroup(
        primaryCandidate.ElementId,
        strictZone,
        relaxedZone,
        frame,
        alignmentItems);
    // Disposed by hand rather than with using, so the setup timing stops before PlanGroup and
    // excludes the layout work.
    candidatePreparationTiming.Dispose();

    var result = PlanGroup(group);
    var insertTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
        "placement.primary.inside.insert-tags");
    var placedTags = result.PlacedCells
        .Select(placed => placed.Tag)
        .ToList();
    // Insertion waits until the whole group is planned, so the external entries collected for this
    // group never contain its own new tags.
    foreach (var placedTag in placedTags)
    {
      _spatialIndex.InsertTag(placedTag);
    }

    insertTiming.Dispose();
    return new DuctInsidePlacementResult(
        placedTags,
        result.FailedItems.Select(item => item.Candidate).ToList());
  }

  private IReadOnlyList<DuctInsideAlignmentItem> BuildAlignmentItems(
      IReadOnlyList<PlacementCandidate> candidates,
      IZone zone)
  {
    var items = new List<DuctInsideAlignmentItem>(candidates.Count);
    foreach (var candidate in candidates)
    {
      var orientation = ResolveOrientation(candidate, zone);
      var extents = TagPlacementGeometryFactory.ResolveProjectedTagExtents(
          candidate.TagSize,
          orientation,
          zone);
      items.Add(new DuctInsideAlignmentItem(candidate, orientation, extents));
    }

    return items;
  }

  private IZone BuildDuctInsideZone(
      PlacementCandidate candidate,
      double? insideHostInsetOverrideMm)
  {
    // When the convention lists no DuctInsideZone, a default reference with
    // SimpleZoneParams.Default is used, so a zone is always created.
    var zoneReference = candidate.Convention.Zones.FirstOrDefault(zone =>
        zone.Type == ZoneTypeName.DuctInsideZone)
        ?? new ZoneReference(ZoneTypeName.DuctInsideZone, SimpleZoneParams.Default);
    return _zoneFactory.Create(zoneReference, candidate, insideHostInsetOverrideMm);
  }

  private ResolvedTagOrientation ResolveOrientation(
      PlacementCandidate candidate,
      IZone zone)
  {
    var zoneFrames = TagOrientationPlanner.FramesForZone(
        zone,
        candidate,
        _visualFrame);
    // Only the first frame is used; FramesForZone must return at least one, or this index throws.
    return zoneFrames[0];
  }

  private DuctInsideLayoutResult PlanGroup(AlignmentGroup group)
  {
    // The stopwatch exists only when diagnostics are enabled, and it times the whole group for the
    // 250 ms slow-group report below.
    var diagnosticsStopwatch = AutoTagPerformanceDiagnosticsLogger.Enabled
        ? Stopwatch.StartNew()
        : null;
    // Padding profiles come from the strict zone and drive both the obstacle query region and each
    // cell's containment mode.
    var profiles = InsidePaddingFallback.ResolveProfiles(
        group.StrictZone,
        _settings);
    var externalEntriesTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
        "placement.primary.inside.external-entries");
    var externalEntries = CollectExternalEntries(group, profiles);
    externalEntriesTiming.Dispose();
    DuctInsideLayoutLogger.GroupStart(
        group.ElementId,
        group.StrictZone,
        group.RelaxedZone,
        group.Frame,
        group.Items.Count,
        externalEntries.Count);
    DuctInsideLayoutLogger.ExternalEntries(externalEntries);
    foreach (var item in group.Items)
    {
      DuctInsideLayoutLogger.GroupItem(
          item,
          DuctInsideLayoutRoles.For(item.ContentType),
          ContentTypePriorityResolver.Resolve(item.Candidate, item.ContentType));
    }

    var context = new DuctInsidePlanningContext(
        group.ElementId,
        group.StrictZone,
        group.RelaxedZone,
        group.Frame,
        _cropBoundary,
        externalEntries);
    var layoutPlanTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
        "placement.primary.inside.layout-plan");
    // The planner reaches the zones, frame and crop boundary only through the callback and the
    // context, and TryBuildAcceptedTag is its sole acceptance test.
    var layout = DuctInsideTagLayoutPlanner.Plan(
        _layout,
        context,
        group.Items,
        profiles,
        cell => TryBuildAcceptedTag(group, cell));
    layoutPlanTiming.Dispose();

    diagnosticsStopwatch?.Stop();
    if (diagnosticsStopwatch is not null
        && diagnosticsStopwatch.Elapsed.TotalMilliseconds >= 250)
    {
      AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
          $"INSIDE_SLOW_GROUP host={group.ElementId} items={group.Items.Count} " +
          $"externalEntries={externalEntries.Count} " +
          $"topSources=[{PlacementGeometrySourceDiagnostics.DescribeSources(externalEntries, maximumSources: 3)}] " +
          $"placed={layout.PlacedCells.Count} failed={layout.FailedItems.Count} " +
          $"layoutsTried={layout.LayoutsTried} " +
          $"elapsedMs={diagnosticsStopwatch.Elapsed.TotalMilliseconds:F1}");
    }

    return layout;
  }

  private IReadOnlyList<SpatialEntry> CollectExternalEntries(
      AlignmentGroup group,
      IReadOnlyList<CollisionPaddingProfile> profiles)
  {
    // Max throws if no profiles are returned. The relaxed region is inflated by the largest
    // padding, so an entry up to that distance outside it is still collected; with 50 mm padding
    // the region grows 50 mm on every side.
    var maximumPadding = profiles
        .Max(profile => profile.MaximumPaddingMm);
    var queryRegion = group.RelaxedZone.Region.Inflate(maximumPadding);
    return _spatialIndex
        .Query(queryRegion)
        .Where(entry => !ShouldIgnoreForAlignment(group, entry))
        .ToList();
  }

  private DuctInsideAcceptanceResult TryBuildAcceptedTag(
      AlignmentGroup group,
      DuctInsideAlignmentCell cell)
  {
    using var trialTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
        "placement.primary.inside.accept-check");
    // Cells in Strict padding mode must fit the inset strict zone, and every other mode only needs
    // to fit the relaxed full-inside zone.
    var containingZone = cell.Profile.Mode == CollisionPaddingMode.Strict
        ? group.StrictZone
        : group.RelaxedZone;
    // The tag is always positioned in relaxed-zone coordinates, whatever the mode, so a given T/D
    // maps to the same world point for both zones.
    var tag = BuildProposedTag(
        group.RelaxedZone,
        group.Frame,
        cell);
    // Containment is checked before the crop boundary, so a tag failing both reports
    // "zone-containment".
    if (!containingZone.ContainsTag(tag.Footprint))
    {
      return DuctInsideAcceptanceResult.Rejected("zone-containment");
    }
    if (!_cropBoundary.ContainsFootprint(tag.Footprint))
    {
      return DuctInsideAcceptanceResult.Rejected("crop");
    }
    return DuctInsideAcceptanceResult.Accepted(tag);
  }

  private static bool ShouldIgnoreForAlignment(
      AlignmentGroup group,
      SpatialEntry entry)
  {
    // allowOwnBodyOverlap is true because inside tags sit on the host's own body, which must not
    // count as an obstacle.
    return EntryCollisionRules.ShouldSkipForHost(
        group.ElementId,
        allowOwnBodyOverlap: true,
        entry);
  }

  private static PlacedTag BuildProposedTag(
      IZone zone,
      DuctInsideCoordinateFrame frame,
      DuctInsideAlignmentCell cell)
  {
    // The frame's signs map semantic T and D onto the zone's stored axes before the zone converts
    // them to a world point.
    var storedPoint = zone.ToWorldPosition(
        frame.ToStoredT(cell.T),
        frame.ToStoredD(cell.D));
    var tagPlacement = TagPlacementGeometryFactory.CreateTagPlacement(
        storedPoint,
        cell.Item.Candidate.TagSize,
        cell.Item.Orientation,
        zone);
    // Inside tags carry no leader and no reference segment, and they are marked as placed in
    // DuctInsideZone with the cell's padding mode.
    return new PlacedTag(
        cell.Item.Candidate.Candidate,
        cell.Item.Candidate.InstanceName,
        DisplayText: null!,
        AnchorPosition: storedPoint,
        Orientation: cell.Item.Orientation.Orientation,
        RotationRadians: tagPlacement.RotationRadians,
        MeasurementRotationCorrectionRadians: cell.Item.Candidate.MeasurementRotationCorrectionRadians,
        HasLeader: false,
        LeaderTouchPoint: null,
        Footprint: tagPlacement.Footprint,
        MeasurementTagCenterToAnchorOffset: cell.Item.Candidate.MeasurementTagCenterToAnchorOffset,
        PlacedInZone: ZoneTypeName.DuctInsideZone,
        ReferenceSegmentIndex: null,
        Layer: 0,
        FamilyName: cell.Item.Candidate.FamilyName,
        ReadableAngleMode: TagReadableAngleMode.UndirectedLineReadableAxis,
        PaddingMode: cell.Profile.Mode)
    {
      MeasurementTagCenterToLeaderAttachOffset = cell.Item.Candidate.MeasurementTagCenterToLeaderAttachOffset,
    };
  }

  private DuctInsideCoordinateFrame BuildSemanticFrame(IZone zone)
  {
    // Inside 语义坐标必须先在世界坐标下求解，最后再通过 zone.ToWorldPosition(...) 回写。
    // 这里直接传入当前可见窗口的 overflow 坐标系，让 inside 文字内容轴优先保持阅读向上。
    var readableModelAxis = PlacementSemanticFrameResolver
        .NormalizeReadableModelAxisInView(
            zone.PrimaryAxisDirection,
            _visualFrame.ScreenRightAxis,
            _visualFrame.ScreenUpAxis)
        .ReadableModelAxis;
    // The cross axis is the readable axis turned 90° counter-clockwise, so positive D lies to the
    // left of the reading direction.
    var crossModelAxis = readableModelAxis.Rotate90CCW();
    // The sign is +1 when the zone's primary axis points along the readable axis and -1 otherwise;
    // for a primary axis (1,0) and a readable axis (-1,0), the dot product is -1, so positive T
    // runs against the stored axis.
    var orientationSign = zone.PrimaryAxisDirection.DotProduct(readableModelAxis) >= 0
        ? 1d
        : -1d;
    // The same test on the secondary axis gives the D sign, and an exactly perpendicular axis (dot
    // 0) counts as +1.
    var crossAxisSign = zone.SecondaryAxisDirection.DotProduct(crossModelAxis) >= 0
        ? 1d
        : -1d;
    return new DuctInsideCoordinateFrame(orientationSign, crossAxisSign);
  }

  /// <summary>
  /// Bundles one host's zones, frame and items so that planning and the acceptance callback see the
  /// same values.
  /// </summary>
  private readonly record struct AlignmentGroup(
      ElementKey ElementId,
      IZone StrictZone,
      IZone RelaxedZone,
      DuctInsideCoordinateFrame Frame,
      IReadOnlyList<DuctInsideAlignmentItem> Items);
}
