namespace Galvoto.Compute.Placement.PipeLeaders;
using Math = System.Math;
/// <summary>How groups of same-tag pipes share labels across a view.</summary>
public enum PipeLeaderConvention
{
    /// <summary>Default: one leader per tag.</summary>
    OneLeaderPerTag,
    /// <summary>One leader per group.</summary>
    OneLeaderPerGroup
}
/// <summary>The <see cref="PipeLeaderConvention"/> vocabulary: <see cref="All"/>,
/// stable <see cref="ToJson"/>, persistence-tolerant <see cref="ParseOrDefault"/>,
/// UI <see cref="DisplayName"/>.</summary>
public static class PipeLeaderConventions
{
    /// <summary>The convention used when nothing is specified.</summary>
    public const PipeLeaderConvention Default = PipeLeaderConvention.OneLeaderPerTag;
    /// <summary>Every convention, in vocabulary order.</summary>
    public static IReadOnlyList<PipeLeaderConvention> All =>
        [PipeLeaderConvention.OneLeaderPerTag, PipeLeaderConvention.OneLeaderPerGroup];
    /// <summary>
    /// The persisted form is the enum member name. Renaming a member changes stored strings, and
    /// older values would then fall back to Default when read through ParseOrDefault.
    /// </summary>
    public static string ToJson(PipeLeaderConvention convention)
        => convention.ToString();
    /// <summary>Unknown or missing names fall back to the default.</summary>
    public static PipeLeaderConvention ParseOrDefault(string? value)
        => Enum.TryParse<PipeLeaderConvention>(value, ignoreCase: true, out var parsed)
            ? parsed
            : Default;
    /// <summary>Human label for the convention gallery.</summary>
    public static string DisplayName(PipeLeaderConvention convention) => convention switch
    {
        PipeLeaderConvention.OneLeaderPerGroup => "One leader per group",
        _ => "One leader per tag"
    };
}
/// <summary>
/// A render-time / UI side classification for a pipe relative to its
/// tag. Composes the existing <see cref="PipeLeaderBlockSide"/> with
/// the <see cref="PipeLeaderAlongSide"/>.
/// </summary>
public sealed record PipeLeaderSide(
    PipeLeaderBlockSide BlockSide,
    PipeLeaderAlongSide AlongSide)
{
    /// <summary>
    /// This holds all four sideways/along combinations, positive sideways first, with positive
    /// along before negative within each. Records compare by value, so a side built elsewhere
    /// matches its entry here.
    /// </summary>
    public static IReadOnlyList<PipeLeaderSide> All { get; } =
    [
        new PipeLeaderSide(PipeLeaderBlockSide.PositiveSideways, PipeLeaderAlongSide.PositiveAlong),
        new PipeLeaderSide(PipeLeaderBlockSide.PositiveSideways, PipeLeaderAlongSide.NegativeAlong),
        new PipeLeaderSide(PipeLeaderBlockSide.NegativeSideways, PipeLeaderAlongSide.PositiveAlong),
        new PipeLeaderSide(PipeLeaderBlockSide.NegativeSideways, PipeLeaderAlongSide.NegativeAlong),
    ];
}
/// <summary>The pipe's direction off the rotated centerline at its drop
/// point.</summary>
/// <param name="AngleDegrees">Off the centerline, in degrees.</param>
public readonly record struct PipeLeaderDeparture(double AngleDegrees)
{
    /// <summary>A pipe leaving perpendicular to the centerline.</summary>
    public static PipeLeaderDeparture Perpendicular { get; } = new(90);
    /// <summary>True when the pipe leaves (within float tolerance)
    /// perpendicular to the view's rotated centerline.</summary>
    public bool IsPerpendicular => Math.Abs(AngleDegrees - 90) <= 1e-9;
}
/// <summary>
/// The offsets applied to a view's settings before placement.
/// </summary>
public sealed record PipeLeaderOffsets(
    double ExtraBlockOffsetMm,
    double AlongShiftMm)
{
    /// <summary>No offsets — the settings are used as-is.</summary>
    public static PipeLeaderOffsets None { get; } = new(0, 0);
}
/// <summary>
/// Tunable layout parameters for the pipe-leader solver. Units are
/// millimeters in the view's view plane + up axis.
/// </summary>
public sealed class PipeLeaderSettings
{
    /// <summary>A fresh instance holding the defaults.</summary>
    public static PipeLeaderSettings Default => new();
    /// <summary>The view scale the paper-mm constants are tuned at
    /// (<c>1:50</c>); the defaults are those constants at this scale.</summary>
    public const double ReferenceViewScale = 50.0;
    /// <summary>Attach x-inset as a fraction of the view-local block width.</summary>
    public const double AttachInsetFraction = 0.075;
    /// <summary>
    /// These are paper millimeters. Each property multiplies one by ReferenceViewScale to get its
    /// default view length, so 1.8 paper mm becomes 90 mm at 1:50.
    /// </summary>
    private const double LegSpacingPaperMm = 1.8;
    private const double MinLegSpacingPaperMm = 0.25;
    private const double TagGapPaperMm = 1;
    private const double MinTailLengthPaperMm = 4;
    /// <summary>
    /// At 1:50 this gives a default block clearance of 3 × 50 = 150 mm.
    /// </summary>
    public const double MinBlockOffsetPaperMm = 3;
    /// <summary>
    /// At 1:50 a single fan may span at most 120 × 50 = 6000 mm.
    /// </summary>
    private const double MaxToothSpreadPaperMm = 120;
    private const double BundleOvalMarginPaperMm = 0.5;
    private const double BundleOvalWidthPaperMm = 1.2;
    /// <summary>Horizontal spacing (mm) between adjacent rendered legs.</summary>
    public double LegSpacingMm { get; set; } = LegSpacingPaperMm * ReferenceViewScale;
    /// <summary>Floor on per-leg horizontal spacing (mm).</summary>
    public double MinLegSpacingMm { get; set; } = MinLegSpacingPaperMm * ReferenceViewScale;
    /// <summary>Horizontal gap (mm) between adjacent tags on the same
    /// leader.</summary>
    public double TagGapMm { get; set; } = TagGapPaperMm * ReferenceViewScale;
    /// <summary>Minimum length (mm) of every rendered leader tail.</summary>
    public double MinTailLengthMm { get; set; } = MinTailLengthPaperMm * ReferenceViewScale;
    /// <summary>Minimum clearance (mm) between the block edge and the leg
    /// attach.</summary>
    public double MinBlockOffsetMm { get; set; } = MinBlockOffsetPaperMm * ReferenceViewScale;
    /// <summary>Maximum horizontal width (mm) that any one leader fan may
    /// occupy.</summary>
    public double MaxToothSpreadMm { get; set; } = MaxToothSpreadPaperMm * ReferenceViewScale;
    /// <summary>Margin (mm) of the rendered leader oval past the outermost
    /// legs.</summary>
    public double BundleOvalMarginMm { get; set; } = BundleOvalMarginPaperMm * ReferenceViewScale;
    /// <summary>Width (mm) of the rendered leader oval.</summary>
    public double BundleOvalWidthMm { get; set; } = BundleOvalWidthPaperMm * ReferenceViewScale;
    /// <summary>How pipes that share a tag are combined into one leader.
    /// Defaults to <see cref="PipeLeaderConvention.OneLeaderPerTag"/>.</summary>
    public PipeLeaderConvention Convention { get; set; }
    /// <summary>Scales every length by
    /// <c>viewScale / ReferenceViewScale</c>; <see cref="Convention"/> is
    /// unchanged.</summary>
    public PipeLeaderSettings ScaleToView(double viewScale)
    {
        // The factor is taken against 1:50, so at 1:100 it is 2 and the default 90 mm leg spacing
        // becomes 180 mm. It multiplies the current values rather than the paper constants, so
        // scaling an already scaled instance compounds. A view scale of 0 gives all-zero lengths.
        var f = viewScale / ReferenceViewScale;
        // This returns a new instance and leaves the receiver unchanged, so a shared default can
        // be scaled per view without affecting other callers.
        return new PipeLeaderSettings
        {
            LegSpacingMm = this.LegSpacingMm * f,
            MinLegSpacingMm = this.MinLegSpacingMm * f,
            TagGapMm = this.TagGapMm * f,
            MinTailLengthMm = this.MinTailLengthMm * f,
            MinBlockOffsetMm = this.MinBlockOffsetMm * f,
            MaxToothSpreadMm = this.MaxToothSpreadMm * f,
            BundleOvalMarginMm = this.BundleOvalMarginMm * f,
            BundleOvalWidthMm = this.BundleOvalWidthMm * f,
            Convention = this.Convention,
        };
    }
}
/// <summary>
/// Axis-aligned bounding box expressed in the rendered tag's local
/// frame: <c>Right</c> = sideways axis (mm), <c>Up</c> = up axis (mm).
/// </summary>
public sealed record PipeLeaderBox(
    double RightMinMm,
    double RightMaxMm,
    double UpMinMm,
    double UpMaxMm)
{
    /// <summary>Box width (mm) along the sideways axis.</summary>
    public double WidthMm => RightMaxMm - RightMinMm;
    /// <summary>Box height (mm) along the up axis.</summary>
    public double HeightMm => UpMaxMm - UpMinMm;
}
