using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Conventions;

namespace Galvoto.Compute.Emz;

/// <summary>
/// One EMZ scene: a standard <c>TAG_ARRANGEMENT_PLAN_VIEW</c> session (the
/// existing tag clusters, their anchors/angles and matching graphics) extended
/// with an <c>EQUIPMENT_TAG_MODE_ZOOM</c> session — the represented MEP modelle
/// equipment/terminals as the primary groups and the assigned tag symbols as
/// their secondary bays. The payload of the two sessions must agree on every
/// shared object; the standard group keeps <see cref="SessionCoordinateMapper.MainGroupKey"/>,
/// so the standard and EMZ sessions never collide.
/// </summary>
public sealed record EmzSceneInput
{
    /// <summary>Id stamped on both session files (<see cref="SceneKeys.SessionId"/>).</summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// Required only forces assignment, so an empty title still passes.
    /// </summary>
    public required string DocumentTitle { get; init; }

    public required string ViewName { get; init; }

    /// <summary>Id of the Revit plan view this scene annotates.</summary>
    public required long ViewId { get; init; }

    /// <summary>
    /// This is required, so every initializer must state it, and false is never picked up as a
    /// silent default.
    /// </summary>
    public required bool SupportsFreeTagAngle { get; init; }

    /// <summary>
    /// The drawing frame shared by both sessions (standard and EMZ), so a
    /// physical tag has the same angle and cluster layout in either session.
    /// </summary>
    public required EmzDrawingFrame Frame { get; init; }

    /// <summary>Model context: grid lines and the obstacle-extent view box.</summary>
    public required PipelineModel Model { get; init; }

    /// <summary>
    /// Record equality compares these lists by reference, so two inputs holding equal obstacles in
    /// different list instances are not equal. The same holds for every list and dictionary
    /// property here.
    /// </summary>
    public required IReadOnlyList<RawCollisionElement> CollisionElements { get; init; }

    public required IReadOnlyList<RawViewObstacle> ViewObstacles { get; init; }

    public required IReadOnlyList<PreExistingTagObstacle> PreExistingTags { get; init; }

    /// <summary>Measured tag-content boxes shared by the standard and EMZ render models.</summary>
    public required TagSizeMap TagSizes { get; init; }

    /// <summary>
    /// Standard tag placement. Stamped groups are obstacles: an EMZ tag already
    /// annotating a modelle must not be reused as another modelle's tag.
    /// </summary>
    public required PlacementOutput StandardPlacement { get; init; }

    /// <summary>
    /// A candidate whose size is missing from TagSizes keeps the fallback pitch and is listed in
    /// the result's UnmeasuredCandidates.
    /// </summary>
    public required IReadOnlyList<PhysicalTagCandidate> EmzCandidates { get; init; }

    /// <summary>Resolved EMZ element conventions (origin, angle rule, leader target).</summary>
    public required ConventionResolver EmzConventions { get; init; }

    /// <summary>EMZ sites are laid out like standard tag clusters, so reuse the profile.</summary>
    public required SecondaryGroupLayoutProfile SecondaryGroupLayout { get; init; }

    /// <summary>
    /// Padding added to each side of the measured occupied extent of a tag
    /// cluster when deriving its row pitch (the standard anchor pass packs
    /// clusters with the same value). It compensates the per-element measurement
    /// noise and must match <c>AnchorPipelineOptions.IntraTagPaddingMm</c> so a
    /// gap the standard pass kept is never flagged here.
    /// </summary>
    public required double IntraTagPaddingMm { get; init; }

    public required PlacementCropBoundary CropBoundary { get; init; }

    /// <summary>
    /// Revit category name per host element, for the per-site crop-filter
    /// debug report. Empty ⇒ reported category stays null.
    /// </summary>
    public IReadOnlyDictionary<ElementKey, string> HostCategoryLabels { get; init; }

    /// <summary>
    /// Linked-document name per link transform id, for the per-site link-floor
    /// debug report. Empty ⇒ reported link name stays null.
    /// </summary>
    public IReadOnlyDictionary<long, string> LinkNames { get; init; }

    /// <summary>
    /// The standard plan view's drawing orientation and scale, in model mm. The
    /// built scene echoes its scale as <c>drawingUnitDenominator</c> (a drawing
    /// mm per model foot); null ⇒ no echo.
    /// </summary>
    public EmzViewDrawingInfo ViewDrawing { get; init; }


    /// <summary>
    /// The MEP trade per host element, used to colour each document group and to
    /// pre-offset its text-group pitch by that trade's Revit tag cell height
    /// . Empty ⇒ every site keeps the categorical default colour and
    /// the bare anchor pitch.
    /// </summary>
    public IReadOnlyDictionary<ElementKey, EmzTrade> TradeByElement { get; init; }
}
