/*
 * Holds one dimension module as an immutable record: its identifiers, the grid it is measured on,
 * the ranking duct id, the ordered members, the split reason and offset figures. Against builds a
 * copy measured on another grid by routing each member's endpoints through plan coordinates.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// One exportable SPIRO dimension module. A request identifies the ranking
/// duct whose run owns the module, carries the resolved project grid and its
/// alternatives, then names the opposing housing members in physical order.
/// This middle layer deliberately stops before DS geometry: it must not expose
/// housing member ids, Revit bounding boxes, or SPIRO input CSV fields.
/// </summary>
public sealed record DimensionRequest(
    string RequestId,
    string ParentSegmentId,
    string RunId,
    DimensionGrid Grid,
    long GridRankingDuctId,
    IReadOnlyList<IDimensionMember> MembersInOrder,
    DimensionOffsetSplitReason SplitReason,
    double? OffsetChangeMm,
    Point2D MidpointMm)
{
    /// <summary>
    /// This is optional and null unless set at creation; Against carries it over unchanged because
    /// the with expression copies every property not named.
    /// </summary>
    public double? ValueOffsetMm { get; init; }

    /// <summary>
    /// This defaults to an empty list rather than null; Against always clears it, so a re-expressed
    /// request carries no alternatives.
    /// </summary>
    public IReadOnlyList<DimensionGrid> Alternatives { get; init; } = [];

    /// <summary>
    /// Re-expresses the request's members against a different grid, keeping
    /// their physical order. Each member's endpoints are taken from this
    /// request's grid frame into plan coordinates, projected into the target
    /// frame, and handed to <see cref="IDimensionMember"/>.At. The result has
    /// no alternatives.
    /// </summary>
    internal DimensionRequest Against(DimensionGrid target) =>
        this with
        {
            Grid = target,
            Alternatives = [],
            MembersInOrder = MembersInOrder.Select(m => m.At(
                    target.Frame.Project(Grid.Frame.ToPlan(m.Start)),
                    target.Frame.Project(Grid.Frame.ToPlan(m.End))))
                .ToArray()
        };
}
