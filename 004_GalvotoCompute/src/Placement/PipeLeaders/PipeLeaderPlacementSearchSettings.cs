
namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// Tuning for the pipe-leader placement search — the scoring weights, the discretization steps,
/// the hard displacement bounds, the departure menu, and the optional crop boundary.
/// </summary>
/// <remarks>
/// The mm-based parameters below are authored at the 1:50 calibration baseline (50 model
/// units = 1 paper mm), and <see cref="ScaleToView"/> is the one place the whole search bundle
/// converts them to the actual view. The weights scale through
/// <see cref="PipeLeaderScoreWeights.ScaleToView"/>.
/// </remarks>
public sealed class PipeLeaderPlacementSearchSettings
{
    /// <summary>
    /// Paper mm at the 1:50 baseline. The defaults below multiply by 50, so 2 paper mm is 100 model
    /// units and 0.5 is 25.
    /// </summary>
    private const double BlockOffsetStepPaperMm = 2d;
    private const double AlongStepPaperMm = 2d;
    private const double MaxExtraBlockOffsetPaperMm = 120d;
    private const double MaxAngledReachPaperMm = 60d;
    private const double TagClearancePaperMm = 0.5;
    private const double LeaderClearancePaperMm = 0.25;

    /// <summary>Outward distance one drop step moves the tag row, in model units.</summary>
    public double BlockOffsetStepMm { get; set; } = BlockOffsetStepPaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>Along-pipe distance one slide step moves the row or a run end, in model units.</summary>
    public double AlongStepMm { get; set; } = AlongStepPaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>Hard bound on the extra offset of the tag row, in model units.</summary>
    public double MaxExtraBlockOffsetMm { get; set; } = MaxExtraBlockOffsetPaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>Hard bound on the horizontal reach of a slanted run, in model units.</summary>
    public double MaxAngledReachMm { get; set; } = MaxAngledReachPaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>
    /// The menu of first-run departures, most-preferred first.
    /// </summary>
    public IReadOnlyList<PipeLeaderDeparture> Departures { get; set; } =
    [
        PipeLeaderDeparture.Perpendicular,
        new(75),
        new(60),
        new(45),
        new(30),
    ];

    /// <summary>Clearance (model units) kept between a tag box and any obstacle.</summary>
    public double TagClearanceMm { get; set; } = TagClearancePaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>Clearance (model units) kept between one leader run and any obstacle.</summary>
    public double LeaderClearanceMm { get; set; } = LeaderClearancePaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>The number of squeeze passes the search runs.</summary>
    public int SqueezePasses { get; set; } = 4;

    /// <summary>The score weights the placement search ranks candidates by.</summary>
    public PipeLeaderScoreWeights Weights { get; set; } = PipeLeaderScoreWeights.Default;

    /// <summary>
    /// Clipping boundary for tags and leaders, in view space. Null disables the check.
    /// </summary>
    public PlacementCropBoundary? CropBoundary { get; set; }

    /// <summary>
    /// The same settings translated to the view's model scale: the mm-based parameters
    /// (the geometry steps, the hard displacement bound, the angled reach limit, and
    /// the clearances) are authored at the 1:50 baseline (50 model units = 1 paper mm) and
    /// scale with the view factor. The departure menu, the squeeze-pass budget, and the crop
    /// boundary pass through unchanged; the weights scale through their own conversion.
    /// Identity at the 1:50 baseline.
    /// </summary>
    public PipeLeaderPlacementSearchSettings ScaleToView(double viewScale)
    {
        // This scales the current property values, so apply it to an instance still at the 1:50
        // baseline; scaling twice multiplies again. At 1:20 the factor is 0.4 and the tag
        // clearance of 25 becomes 10.
        var factor = viewScale / PipeLeaderSettings.ReferenceViewScale;
        // The departure menu is copied into a new array, while the crop boundary reference is
        // passed through as it is.
        return new PipeLeaderPlacementSearchSettings
        {
            BlockOffsetStepMm = BlockOffsetStepMm * factor,
            AlongStepMm = AlongStepMm * factor,
            MaxExtraBlockOffsetMm = MaxExtraBlockOffsetMm * factor,
            MaxAngledReachMm = MaxAngledReachMm * factor,
            TagClearanceMm = TagClearanceMm * factor,
            LeaderClearanceMm = LeaderClearanceMm * factor,
            CropBoundary = CropBoundary,
            Departures = Departures.ToArray(),
            SqueezePasses = SqueezePasses,
            Weights = Weights.ScaleToView(viewScale),
        };
    }

    /// <summary>
    /// Each call builds a new instance, including its own Weights, so mutating one caller's
    /// defaults leaves the others untouched.
    /// </summary>
    public static PipeLeaderPlacementSearchSettings Default => new();
}
