using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Text metrics and layout controls for one dimension view.
/// </summary>
public readonly record struct DimensionTextStyle(
    double SizePaperMm,
    double GapPaperMm,
    double WitnessExtensionPaperMm = 0d)
{
    /// <summary>
    /// Fallback for files that do not yet carry view-specific dimension text metrics.
    /// </summary>
    public static DimensionTextStyle Fallback { get; } = new(2d, 1d);
}

/// <summary>
/// Model-space search and ranking settings for dimension layout.
/// </summary>
public sealed record DimensionLayoutSettings(
    double ViewScale,
    DimensionSearchProfile Profile,
    DimensionRankingPreferences Preferences,
    double AlignmentReward,
    int StatesPerGroup,
    double MaximumExtensionMm = 0d,
    bool PlacesPastGrid = true)
{
    /// <summary>
    /// Derives the dimension search profile from viewport scale and text style.
    /// </summary>
    public static DimensionLayoutSettings ForScale(
        double viewScale,
        DimensionTextStyle text,
        Func<double, double?>? valueLengthMm = null)
    {
        // The negated comparison also rejects NaN, which fails every comparison, as well as zero
        // and negative scales.
        if (!(viewScale > 0d) || double.IsInfinity(viewScale))
            throw new ArgumentOutOfRangeException(nameof(viewScale), viewScale, "View scale must be positive.");

        // Paper millimetres times view scale give model millimetres. For example, 2 mm text at
        // scale 50 gives an arrow of 2.75 × 2 × 50 = 275 and a clearance of 100.
        var modelArrow = 2.75d * text.SizePaperMm * viewScale;
        var clearance = text.SizePaperMm * viewScale;
        // These two gaps are fixed paper sizes (0.65 and 0.15 mm) and do not depend on the text
        // style.
        var outerClearance = 0.65d * viewScale;
        var outerGap = 0.15d * viewScale;
        var textGap = text.GapPaperMm * viewScale;
        var witnessExtension = text.WitnessExtensionPaperMm * viewScale;
        return new(
            viewScale,
            new(
                modelArrow,
                clearance,
                outerClearance,
                outerGap,
                0d,
                textGap,
                ValueLengthMm: valueLengthMm,
                WitnessExtensionMm: witnessExtension),
            DimensionRankingPreferences.Default,
            1.25d,
            20_000,
            MaximumExtensionMm: 0d,
            PlacesPastGrid: true);
    }

    /// <summary>
    /// Adds value-specific text protection when this request's final stack size is known.
    /// </summary>
    public DimensionLayoutSettings For(DimensionRequest request)
        => Profile.ValueLengthMm is null
            ? this
            : this with { Profile = Profile.AtValue(ValueMm(request)) };

    /// <summary>
    /// Enumerable.Max throws on an empty member list, so a request needs at least one member. The
    /// result is the largest absolute endpoint offset of any member's reference line.
    /// </summary>
    internal static double ValueMm(DimensionRequest request)
        => request.MembersInOrder.Max(member =>
        {
            // A zero offset sum counts as positive, so members whose endpoint offsets cancel out
            // are measured on the positive side.
            var sign = member.Start.SignedOffsetMm + member.End.SignedOffsetMm < 0d ? -1 : 1;
            var (start, end) = DimensionGridReferenceGeometry.ReferenceLine(member, sign);
            return Math.Max(Math.Abs(start.SignedOffsetMm), Math.Abs(end.SignedOffsetMm));
        });
}

/// <summary>
/// Complete model-space input for dimension members and their crop.
/// </summary>
public sealed record DimensionLayoutInput(
    IReadOnlyList<DimensionRequest> Requests,
    IReadOnlyList<DimensionAvoidanceObstacle> Obstacles,
    Rect2D? CropMm,
    DimensionLayoutSettings Settings);

/// <summary>
/// Corridor and opaque remainder for one member endpoint span.
/// </summary>
public sealed record DimensionSpanFreeSpace(
    long MemberId,
    DimensionCorridorSpan Span,
    DimensionFreeSpaceResult Result);

/// <summary>
/// One request's validated geometry and ranked candidate off-sets.
/// </summary>
public sealed record DimensionRequestLayout(
    DimensionRequest Request,
    IReadOnlyList<DimensionMemberCorridor> Corridors,
    IReadOnlyList<DimensionSpanFreeSpace> FreeSpace,
    IReadOnlyList<RankedDimensionCandidate> Candidates);
