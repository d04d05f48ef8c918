/*
 * Models a dimensionable member as an immutable record, plus records for a skipped element with
 * its reason and for a plan of requests and skips.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

public readonly record struct PenoMember(
    ElementKey Id,
    DimensionGridPoint Start,
    DimensionGridPoint End,
    bool ReferencesFace,
    double FaceWidthMm,
    Vector2D MeasuredAxis,
    DimensionStationRange? KeepOutMm) : IDimensionMember
{
    public long ElementId => Id.ElementId;

    /// <summary>
    /// Width is reported only when the member references a face; otherwise it is null, whatever
    /// FaceWidthMm holds.
    /// </summary>
    public double? ChainWidthMm => ReferencesFace ? FaceWidthMm : null;

    public DimensionMemberEnds OpenEnds => DimensionMemberEnds.Both;

    /// <summary>
    /// Returns a copy placed at the new grid points, with all other fields kept.
    /// </summary>
    public IDimensionMember At(DimensionGridPoint start, DimensionGridPoint end) =>
        this with { Start = start, End = end };
}

public sealed record PenoDimensionSkip(
    ElementKey Id,
    Vector2D MeasuredAxis,
    PenoDimensionSkipReason Reason);

public sealed record PenoDimensionPlan(
    IReadOnlyList<DimensionRequest> Requests,
    IReadOnlyList<PenoDimensionSkip> Skips);
