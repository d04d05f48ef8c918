using System.Collections.Generic;

namespace Galvoto.Compute.Placement.PipeLeaders;

/// <summary>
/// The score a pipe-leader placement is judged by — physical preferences expressed as costs, not
/// hard rules. Lower score wins.
/// </summary>
/// <remarks>
/// The weights are not part of the placement decision itself — they only rank alternatives.
/// </remarks>
public sealed class PipeLeaderScoreWeights
{
    /// <summary>
    /// The paper mm one outward step corresponds to at the 1:50 baseline the weights are
    /// calibrated at. It is converted to model units for <see cref="StepMm"/> and scaled to the
    /// view by <see cref="ScaleToView"/>.
    /// </summary>
    private const double StepPaperMm = 2d;

    /// <summary>Cost per unit of outward distance from the pipe, in model units.</summary>
    public double Outward { get; set; } = 1.0;

    /// <summary>Cost per unit of slide along the pipe.</summary>
    public double AlongSlide { get; set; } = PipeLeaderPlacerDefaults.RowCachedAlongSlideCost;

    /// <summary>Cost per unit of angled reach — horizontal distance travelled along slanted runs.</summary>
    public double AngledReach { get; set; } = 0.25;

    /// <summary>Cost per degree the departure angle sits below vertical on a slanted first run.</summary>
    public double DepartureAngleStep { get; set; } = 0.2;

    /// <summary>Cost per pipe element the whole connected line crosses.</summary>
    public double ElementCrossing { get; set; } = 8.0;

    /// <summary>Weight applied to the room ladder discounts.</summary>
    public double Room { get; set; } = 0.35;

    /// <summary>
    /// Discount ladder in paper mm at the 1:50 baseline, one rung per leading outward step the
    /// free canvas beyond the pipe allows.
    /// </summary>
    private static readonly double[] RoomLadderPaperMm = [12d, 8d, 4d, 2d];

    /// <summary>The room ladder in model units.</summary>
    public IReadOnlyList<double> RoomLadderMm { get; set; } = RoomLadderPaperMm.Select(mm => mm * PipeLeaderSettings.ReferenceViewScale).ToArray();

    /// <summary>The outward step, in model units.</summary>
    public double StepMm { get; set; } = StepPaperMm * PipeLeaderSettings.ReferenceViewScale;

    /// <summary>
    /// Total discount the ladder can return — the largest rung over one step, weighted by
    /// <see cref="Room"/>; zero for an empty ladder.
    /// </summary>
    public double MaxRoomDiscount =>
        RoomLadderMm.Count == 0 ? 0d : Room * (RoomLadderMm.Max() / StepMm);

    /// <summary>
    /// Scales the mm-based parameters (the room ladder and the outward step) from the 1:50
    /// calibration baseline to the view's model scale. The unit costs pass through unchanged,
    /// and at the base scale the result equals this instance.
    /// </summary>
    public PipeLeaderScoreWeights ScaleToView(double viewScale)
    {
        // At 1:100 the factor is 2 and the 100-unit step becomes 200. Ladder and step scale
        // together, so MaxRoomDiscount stays 0.35 × 600 / 100 = 2.1 at any scale.
        var factor = viewScale / PipeLeaderSettings.ReferenceViewScale;
        // The per-unit costs are copied unchanged, and the ladder gets a new array, so the scaled
        // instance shares no mutable list with this one.
        return new PipeLeaderScoreWeights
        {
            Outward = Outward,
            AlongSlide = AlongSlide,
            AngledReach = AngledReach,
            DepartureAngleStep = DepartureAngleStep,
            ElementCrossing = ElementCrossing,
            Room = Room,
            RoomLadderMm = RoomLadderMm.Select(mm => mm * factor).ToArray(),
            StepMm = StepMm * factor,
        };
    }

    /// <summary>The calibrated preference set.</summary>
    public static PipeLeaderScoreWeights Default => new();
}
