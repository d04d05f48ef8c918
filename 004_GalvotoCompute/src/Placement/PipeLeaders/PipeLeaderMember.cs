using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// A single pipe/duct member in the leader workflow: its size and its sideways (across-run) position, both
/// in millimetres. Null tag text is allowed.
/// </summary>
/// <param name="ElementId">Source element id.</param>
/// <param name="SidewaysPositionMm">Sideways distance across the run from the along-direction anchor.</param>
/// <param name="DiameterMm">Outer diameter of the member.</param>
/// <param name="TagWidthMm">Measured size-tag width in millimetres.</param>
/// <param name="TagHeightMm">Measured size-tag height in millimetres.</param>
public sealed record PipeLeaderMember(
    ElementKey ElementId,
    double SidewaysPositionMm,
    double DiameterMm,
    double TagWidthMm,
    double TagHeightMm)
{
    /// <summary>
    /// The size tags anchored at this member: a lead row first, then zero or more stacked rows. Empty means
    /// a single primary row is synthesized from <see cref="TagWidthMm"/>, <see cref="TagHeightMm"/> and
    /// <see cref="TagText"/> (unless <see cref="SuppressTags"/> is set).
    /// </summary>
    public IReadOnlyList<PipeLeaderStackedTag> StackedTags { get; set; } = [];

    /// <summary>
    /// The member's primary size tag text (e.g. "Ø219x6.35"). Null is allowed.
    /// </summary>
    public string? TagText { get; set; }

    /// <summary>
    /// True indicates that this member contributes no tag rows — neither a primary size tag nor stacked
    /// rows.
    /// </summary>
    public bool SuppressTags { get; init; }

    /// <summary>
    /// This member's tag rows — the explicit stacked rows, or, when none were supplied, a single primary
    /// row at <see cref="TagWidthMm"/>×<see cref="TagHeightMm"/> carrying <see cref="TagText"/>; empty when
    /// <see cref="SuppressTags"/> is set.
    /// </summary>
    public IReadOnlyList<PipeLeaderStackedTag> Tags => SuppressTags
        ? []
        : (StackedTags.Count > 0 ? StackedTags : [new PipeLeaderStackedTag(TagWidthMm, TagHeightMm) { Text = TagText }]);

    /// <summary>
    /// Height of this member's lead tag: StackedTags[0]'s height whenever a lead row exists, falling back
    /// to <see cref="TagHeightMm"/> only when there are no stacked rows.
    /// </summary>
    public double LeadTagHeightMm => StackedTags.Count > 0 ? StackedTags[0].TagHeightMm : TagHeightMm;

    /// <summary>
    /// Outer radius of the member, half of <see cref="DiameterMm"/>.
    /// </summary>
    public double RadiusMm => DiameterMm / 2;

    /// <summary>
    /// Offset from a member's along-direction anchor to its landing point; null when not set.
    /// </summary>
    public Math.Vector2D? LeaderJoinOffsetMm { get; set; }

    /// <summary>
    /// This member's own minimum leader-arrow leg length, in millimetres.
    /// </summary>
    public double MinimumArrowLegMm { get; set; }

    /// <summary>
    /// Per-member insulation-wrap thickness. Null means "no wrap" — equivalent to 0 in
    /// <see cref="OuterDiameterMm"/>.
    /// </summary>
    public double? InsulationThicknessMm { get; set; }

    /// <summary>
    /// Insulation-inclusive outer diameter, <c>DiameterMm</c> plus
    /// <c>2 × <see cref="InsulationThicknessMm"/></c>. With no insulation this is exactly <c>DiameterMm</c>.
    /// </summary>
    public double OuterDiameterMm => DiameterMm + 2 * (InsulationThicknessMm ?? 0);

    /// <summary>Insulation-inclusive collision radius: <see cref="OuterDiameterMm"/> / 2.</summary>
    public double OuterRadiusMm => OuterDiameterMm / 2;
}
