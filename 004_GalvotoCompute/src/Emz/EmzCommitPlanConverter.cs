/*
 * Checks an EMZ commit plan against the scene and turns each placed site into model-space tags,
 * while any site that ends up unplaced becomes a failed placement candidate. `Validate` only
 * reports a message, but `ConvertPlaced` throws on that message before converting any block.
 * `Convert` chains `ConvertPlaced` into `Complete`, which merges an optional auto-handle result.
 * Every step reads shared lookups keyed by site id (`_sites`, `bindings`) and by candidate id
 * (`sizes`), and uses `frame` to turn sheet millimeters into model millimeters.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Placement.Conventions;
using Galvoto.Compute.Placement.Secondary;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Review;

namespace Galvoto.Compute.Emz;

/// <summary>
/// Converts EMZ paper millimeters to placement millimeters, strictly validating every commit bucket.
/// </summary>
public sealed class EmzCommitPlanConverter {
  private readonly EmzScenePayload scene; private readonly IReadOnlyDictionary<string, EmzSiteBinding> bindings;
  private readonly EmzDrawingFrame frame; private readonly TagSizeMap sizes; private readonly IReadOnlyDictionary<ElementKey, ElementPlacementGeometry> hosts;
  /// <summary>
  /// Site ids are keyed ordinally, as in `Validate`; `ToDictionary` throws if the scene repeats a
  /// site id.
  /// </summary>
  private readonly Dictionary<string, EmzSite> _sites;
  public EmzCommitPlanConverter(EmzScenePayload scene, IReadOnlyDictionary<string, EmzSiteBinding> bindings, EmzDrawingFrame frame, TagSizeMap sizes, IReadOnlyDictionary<ElementKey, ElementPlacementGeometry> hosts) {
    this.scene=scene;this.bindings=bindings;this.frame=frame;this.sizes=sizes;this.hosts=hosts;
    _sites=scene.Sites.ToDictionary(s=>s.SiteId,StringComparer.Ordinal);
  }

  /// <summary>
  /// Returns null when the plan is acceptable, otherwise a user-facing message, without throwing.
  /// </summary>
  public static string? Validate(EmzScenePayload scene, EmzCommitPlan plan) {
    if(plan.SchemaVersion != 6) return "Unsupported EMZ commit schema version.";
    if(!string.Equals(scene.SessionId,plan.SessionId,StringComparison.Ordinal)) return "EMZ session does not match.";
    if(plan.Placed==null||plan.AutoHandleSiteIds==null||plan.SuppressedSiteIds==null||plan.UnreadySiteIds==null) return "Every EMZ site bucket is required.";
    // Each id is removed at its first appearance in any bucket, so a second appearance fails and
    // any leftover id means a site was left out.
    var unknown=scene.Sites.Select(site=>site.SiteId).ToHashSet(StringComparer.Ordinal);
    foreach(var placement in plan.Placed) {
      if(placement==null||placement.SiteId==null||!unknown.Remove(placement.SiteId)) return "Unknown or duplicate EMZ site.";
      if(placement.HasLeader&&placement.LeaderTouch==null) return "A leader requires a touch point.";
      // The angle must lie in (-π/2, π/2], the range that `ToReadableAngle` produces, and every
      // supplied point must be finite.
      if(!Finite(placement.Center)||!Finite(placement.AngleRad)||placement.AngleRad<=-System.Math.PI/2||placement.AngleRad>System.Math.PI/2
          ||placement.LeaderTouch is {} touch&&!Finite(touch)||placement.LeaderElbow is {} elbow&&!Finite(elbow)
          ||placement.LeaderExitSide is not null&&!Enum.IsDefined(placement.LeaderExitSide.Value)) return "Invalid EMZ placement geometry.";
      // The comparison is exact, so an angle such as 1e-12 is rejected in views that lack free
      // angles.
      if(!scene.SupportsFreeTagAngle&&placement.AngleRad is not (0 or System.Math.PI/2)) return "This view only supports horizontal and vertical tags.";
    }
    foreach(var id in plan.AutoHandleSiteIds.Concat(plan.SuppressedSiteIds).Concat(plan.UnreadySiteIds)) if(id==null||!unknown.Remove(id)) return "Unknown or duplicate EMZ site.";
    return unknown.Count==0?null:"The commit is missing EMZ sites.";
  }

  public IReadOnlyList<EmzPlacementBlock> ConvertPlaced(EmzCommitPlan plan) {
    // Validation runs again here, so a bad plan throws `ArgumentException` before any block is
    // converted.
    var error=Validate(scene,plan); if(error!=null) throw new ArgumentException(error,nameof(plan));
    return plan.Placed.Select(ConvertBlock).ToArray();
  }
  public EmzCommitPlacement Convert(EmzCommitPlan plan, EmzAutoHandleResult? autoHandle=null)
    => Complete(plan,ConvertPlaced(plan),autoHandle);
  /// <summary>
  /// Unready sites always fail. Auto-handle sites fail as a whole unless an auto-handle result is
  /// given, in which case only its `FailedSiteIds` fail. Each member candidate of a failing site is
  /// tagged `UnplacedInEmz`.
  /// </summary>
  internal EmzCommitPlacement Complete(EmzCommitPlan plan, IReadOnlyList<EmzPlacementBlock> placed, EmzAutoHandleResult? autoHandle) {
    var postPhaseFailures=plan.UnreadySiteIds.Concat(autoHandle?.FailedSiteIds??plan.AutoHandleSiteIds)
      .SelectMany(id=>BuildGroup(id).Candidates.Select(c=>c with{PlacementFailureUserReason=TaggingReviewReasons.UnplacedInEmz}));
    return new(placed,autoHandle?.Placed??Array.Empty<SecondaryGroupPlacementResult>(),postPhaseFailures.ToArray());
  }

  /// <summary>
  /// Uses the measured reading-frame size if one exists, otherwise the sheet size scaled to the
  /// model: a 20 mm width at `ViewScale` 50 becomes 1000 mm.
  /// </summary>
  internal SecondaryCandidateGroup BuildGroup(string siteId) {
    var binding=bindings[siteId]; var host=hosts[binding.HostElementId];
    return new(binding.HostElementId, binding.Members.Select(c => {
      var p=Profile(c.Id); var m=_sites[siteId].Members.First(m=>m.CandidateId==c.Id);
      var size=sizes.TryGetReadingFrameSize(c.Id,out var exact)?exact:new TagSize(frame.ToModelLength(m.WidthMm),frame.ToModelLength(m.HeightMm));
      return new PlacementCandidate(c,host,HorizontalOutside,p.Size,p.RotationCorrectionRadians,p.TagCenterToAnchorOffset){ReadingFrameTagSize=size,MeasurementTagCenterToLeaderAttachOffset=p.TagCenterToLeaderAttachOffset,MeasuredText=sizes.TryGetText(c.Id,out var text)?text:null};
    }).ToArray());
  }
  /// <summary>
  /// Builds the tag's paper axes from its angle and maps them to model axes. Orientation depends on
  /// exact angles: 0 gives Horizontal, π/2 gives Vertical, and any other angle gives a free angle.
  /// </summary>
  private EmzPlacementBlock ConvertBlock(EmzCommittedPlacement placement) {
    var site=_sites[placement.SiteId]; var binding=bindings[site.SiteId];
    var angle=placement.AngleRad;
    var paperX=new Vector2D(System.Math.Cos(angle),System.Math.Sin(angle)); var paperY=paperX.Rotate90CCW();
    var paperCenter=Point(placement.Center); var modelX=frame.ToModel(paperX).Normalize(); var modelY=frame.ToModel(paperY).Normalize();
    var orientation=angle==0?TagOrientation.Horizontal:angle==System.Math.PI/2?TagOrientation.Vertical:TagOrientation.OrientedFreeAngle;
    var rotation=frame.ToModelAngle(angle);
    // The `!` relies on `Validate`, which rejects a leader that has no touch point.
    Point2D? touch=placement.HasLeader?frame.ToModel(Point(placement.LeaderTouch!.Value)):null;
    Point2D? elbow=placement.HasLeader&&placement.LeaderElbow is {} e?frame.ToModel(Point(e)):null;
    Point2D? start=null;
    // Maps a point given in the tag's rotated paper frame, relative to the paper center, into
    // model coordinates.
    Point2D paper(EmzPoint p) => frame.ToModel(paperCenter+paperX*p.X+paperY*p.Y);
    if(touch is {} end) {
      var o=site.LeaderJoinOffsets;
      // An explicit exit side selects that join offset. Without one, the offset nearest the elbow
      // is used, or the one nearest the touch point if there is no elbow.
      start=placement.LeaderExitSide switch{EmzLeaderExitSide.Left=>paper(o.Left),EmzLeaderExitSide.Right=>paper(o.Right),EmzLeaderExitSide.Top=>paper(o.Top),EmzLeaderExitSide.Bottom=>paper(o.Bottom),_=>new[]{o.Left,o.Right,o.Top,o.Bottom}.Select(paper).OrderBy(p=>((elbow??end)-p).Length).First()};
    }
    var tags=site.Members.Select(member=>{
      var candidate=binding.Members.First(c=>c.Id==member.CandidateId);
      var profile=Profile(candidate.Id);
      // Only the binding's leader owner carries the touch point, elbow and start point, and only
      // when the placement has a leader.
      var isOwner=touch!=null&&candidate.Id==binding.LeaderOwnerCandidateId;
      var offset=paper(member.RelativeCenterOffset);
      // The box's half-extents are the member's sheet width and height scaled to the model and
      // then halved.
      var geometry=new OBB(offset,modelX,modelY,frame.ToModelLength(member.WidthMm)/2,frame.ToModelLength(member.HeightMm)/2);
      return new PlacedTag(candidate,null,sizes.TryGetText(candidate.Id,out var text)?text:null,offset,orientation,rotation,profile.RotationCorrectionRadians,isOwner,isOwner?touch:null,TagFootprint2D.Oriented(geometry),isOwner?elbow:null,profile.TagCenterToAnchorOffset,ZoneTypeName.DuctInsideZone,null,0,"",false,true,TagReadableAngleMode.UndirectedLineReadableAxis,CollisionPaddingMode.Strict,null){MeasurementTagCenterToLeaderAttachOffset=profile.TagCenterToLeaderAttachOffset,LeaderStartPoint=isOwner?start:null};
    }).ToArray();
    return new(site.SiteId,tags);
  }
  private MeasuredTagProfile Profile(string id)
    => sizes.TryGetProfile(id,out var profile) ? profile : throw new InvalidOperationException($"Missing EMZ measurement for candidate {id}.");
  private static Point2D Point(EmzPoint point)=>new(point.X,point.Y);
  private static bool Finite(EmzPoint point)=>Finite(point.X)&&Finite(point.Y);
  private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
  /// <summary>
  /// A shared convention with no entries and an always-horizontal preference, given to every
  /// candidate that `BuildGroup` builds.
  /// </summary>
  private static readonly ConventionEntry HorizontalOutside=new([],OrientationPreference.AlwaysHorizontal);
}
