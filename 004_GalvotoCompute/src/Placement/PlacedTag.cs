using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Zones;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Represents a candidate that has completed placement in the current view.
/// </summary>
/// <remarks>
/// This model retains placement facts only. Geometry used by writers is derived
/// from the candidate, <see cref="Footprint"/>, and leader-segment properties.
/// </remarks>
/// <param name="Candidate">The candidate that was placed.</param>
/// <param name="ElementInstance">
/// The human-readable instance name of the pipe element the candidate refers
/// to. Pre-resolved at the producer layer (Element.Entity's instance name)
/// so writer rules can select workgroup-custom tag families via this string
/// without performing a per-call <c>Get&lt;Element&gt;()</c> lookup.
/// </param>
/// <param name="DisplayText">The rendered tag label text (before any alignment
/// or rotation transforms).</param>
/// <param name="AnchorPosition">World-space anchor point for the text baseline.</param>
/// <param name="Orientation">Horizontal or vertical alignment of the placed tag.</param>
/// <param name="RotationRadians">Counter-clockwise rotation of the tag text in
/// world-space radians.</param>
/// <param name="MeasurementRotationCorrectionRadians">
/// Signed spin correction applied during measurement so <see cref="RotationRadians"/>
/// is readable as the pipe centerline axis. This is a quarter-turn correction in
/// either direction, never a half-turn; it exists only when the readable measure
/// rotation still ends in a bottom-right quadrant before
/// <see cref="AnchorPosition"/> is chosen.
/// </param>
/// <param name="HasLeader">True when a leader line was drawn connecting the tag
/// to the element centreline.</param>
/// <param name="LeaderTouchPoint">Terminal touch point on the element centreline
/// when <paramref name="HasLeader"/> is true; otherwise null.</param>
/// <param name="Footprint">Measurement-derived text, underline, leader text-edge,
/// and movement geometry used before collision commitment.</param>
/// <param name="LeaderElbowPoint">
/// Optional directed-leader elbow point. When present, the committed leader
/// enters the centerline at <see cref="LeaderTouchPoint"/> and bends into the
/// tag at this point. Null leaves the legacy leader as a straight touch-point
/// to tag-edge shaft.
/// </param>
/// <param name="MeasurementTagCenterToAnchorOffset">Transient offset from the
/// measurement-time tag center to the selected text anchor. Moves that preserve
/// <see cref="RotationRadians"/> or
/// <see cref="MeasurementRotationCorrectionRadians"/> rotate the measurement-time
/// <see cref="Footprint"/> and <see cref="LeaderElbowPoint"/>, then translate
/// the anchor by this offset. This prevents parallel slide-driven snapbacks from
/// crossing onto the measurement-time anchor side of the pipe. Point-/arc-driven
/// back-beyond-anchor moves or arc target substitutions recompute the anchor and
/// drop this transient offset.</param>
/// <param name="PlacedInZone">Zone where the writer will place this tag; resolved
/// from the word zone constraints and attached element geometry during placement.</param>
/// <param name="ReferenceSegmentIndex">For <see cref="PhysicalAdjoiningFaceRule.RightSideOrZSide"/>
/// measurement, the analytical leader/outside-keepout segment whose outward normal was used.
/// Null otherwise — the writer uses it with the ray-vs-face cast to select the
/// face whose normal is parallel to the tag's stored rotation direction.</param>
/// <param name="Layer">
/// Presentation layer this tag belongs to. Routes the tag onto the matching
/// <see cref="Presentation.PipeCombDisplayLayer"/>. <c>1</c> = primary
/// (main direction); <c>2</c> = cross-line companion.
/// </param>
/// <param name="FamilyName">
/// Resolved family name of the tag type, forwarded from
/// <see cref="PhysicalTagCandidate.FamilyName"/>. The writer maps this to a
/// preload wrapper via
/// <see cref="Configuration.Implementations.AutoCadTagStylePolicy"/>.
/// Empty string = no type assigned (writer skips binding).
/// </param>
/// <param name="SkipViewReadabilityFlip">
/// Upstream decision that the camera view rotation must not be counter-
/// rotated at commit time. Forwarded from
/// <see cref="ZoneProbePlacement.SkipViewReadabilityFlip"/>. Used by exit-angle
/// tags whose CCW orientation forms the deliberate 9/11 o'clock lex relationship
/// required by project rules; false for every other tag.
/// </param>
/// <param name="ReadableAngleMode">
/// Explicit interpretation for <paramref name="RotationRadians"/>. Most runtime
/// measurements use an undirected readable line axis; exit-angle tags use a
/// directed leader/world axis.
/// </param>
/// <param name="PaddingMode">
/// Collision-padding mode selected by the word rule and preserved so moved tags
/// can recompute collision corners without re-deriving strictness from text.
/// </param>
/// <param name="TagElementId">
/// Explicit physical tag-element identifier supplied by wire discovery for
/// standard tags. Null means the element was not discovered with an identity.
/// </param>
public record PlacedTag(
    PhysicalTagCandidate Candidate,
    string ElementInstance,
    string DisplayText,
    Math.Point2D AnchorPosition,
    TagOrientation Orientation,
    double RotationRadians,
    double MeasurementRotationCorrectionRadians,
    bool HasLeader,
    Math.Point2D? LeaderTouchPoint,
    TagFootprint2D Footprint,
    Math.Point2D? LeaderElbowPoint = null,
    Math.Vector2D MeasurementTagCenterToAnchorOffset = default,
    ZoneTypeName PlacedInZone = ZoneTypeName.DuctInsideZone,
    int? ReferenceSegmentIndex = null,
    int Layer = 0,
    string FamilyName = "",
    bool RequiresVisualOverride = false,
    bool SkipViewReadabilityFlip = false,
    TagReadableAngleMode ReadableAngleMode = TagReadableAngleMode.UndirectedLineReadableAxis,
    CollisionPaddingMode PaddingMode = CollisionPaddingMode.Strict,
    ElementKey? TagElementId = null)
{
    /// <summary>Identity of the pipe comb this tag belongs to, when any.</summary>
    public string PipeCombId { get; init; }

    /// <summary>Optional offset from the measurement-time tag center to the leader attachment point.</summary>
    public Math.Vector2D? MeasurementTagCenterToLeaderAttachOffset { get; init; }

    /// <summary>True when the leader line crosses the tag text.</summary>
    public bool LeaderCrossesTag { get; init; }

    /// <summary>Optional start point of the leader line.</summary>
    public Math.Point2D? LeaderStartPoint { get; init; }

    /// <summary>Leader segments already present for this tag.</summary>
    public IReadOnlyList<LeaderSegment2D> ExistingLeaderSegments { get; init; } = Array.Empty<LeaderSegment2D>();

    /// <summary>Oriented boxes of the drawn leader.</summary>
    public IReadOnlyList<Math.OBB> DrawnLeaderBoxes { get; init; } = Array.Empty<Math.OBB>();

    /// <summary>Oriented boxes of the drawn text.</summary>
    public IReadOnlyList<Math.OBB> DrawnTextBoxes { get; init; } = Array.Empty<Math.OBB>();

    /// <summary>
    /// Semantic string identity of the source candidate (matches
    /// <see cref="PhysicalBindingId.ToString"/> of the binding's Id).
    /// Stable across plugin reloads, used by per-candidate style maps
    /// where the binding identity comes through as a string rather
    /// than a typed key.
    /// </summary>
    public string CandidateId => Candidate.Id;

    /// <summary>Typed physical-binding identity from the source candidate — convenient for binding lookups without re-extracting from the wrapped candidate.</summary>
    public PhysicalBindingId PhysicalBindingId => Candidate.TagBinding.Id;

    /// <summary>Autodesk-agnostic identity of the resolved element.</summary>
    public ElementKey ElementId => Candidate.ElementId;

    /// <summary>Pipe-type group of the resolved element (Duct / LDuct).</summary>
    public ElementGroup ElementGroup => Candidate.ElementGroup;

    /// <summary>Content type derived for preloaded-tag lookup.</summary>
    public ContentType PlacementContentType => Candidate.PlacementContentType;

    /// <summary>Axis-aligned placement envelope from <see cref="Footprint"/>, retained for collision/zone metadata.</summary>
    public Math.Rect2D TagRect => Footprint.Envelope;
}
