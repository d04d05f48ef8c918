/*
 * Records for a section dimension plan: each run pairs a dimension request with its pieces, each
 * skip pairs element ids with a reason, and a run member carries a run's ends measured from the
 * level below.
 */
namespace Galvoto.Compute.Dimensioning;

/// <summary>A run's underside measured from the level below: (station, height above the level) ends.</summary>
public readonly record struct SectionRunMember(
    long ElementId,
    DimensionGridPoint Start,
    DimensionGridPoint End,
    DimensionMemberEnds OpenEnds) : IDimensionMember
{
    /// <summary>
    /// A section run member never references a face, so it reports zero face width, no chain width
    /// and no keep-out.
    /// </summary>
    public bool ReferencesFace => false;
    public double FaceWidthMm => 0;
    public double? ChainWidthMm => null;
    public DimensionStationRange? KeepOutMm => null;

    /// <summary>
    /// Moves the member to new ends and keeps its ElementId and OpenEnds.
    /// </summary>
    public IDimensionMember At(DimensionGridPoint start, DimensionGridPoint end)
        => this with { Start = start, End = end };
}

public sealed record SectionDimensionSkip(IReadOnlyList<long> ElementIds, SectionDimensionSkipReason Reason);

public sealed record SectionDimensionRun(DimensionRequest Request, IReadOnlyList<SectionRunPiece> Pieces);

public sealed record SectionDimensionPlan(IReadOnlyList<SectionDimensionRun> Runs, IReadOnlyList<SectionDimensionSkip> Skips);
