using System.Collections.Generic;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Classification of a cut-graph endpoint for section stacks.
/// </summary>
public enum SectionElementKind
{
    Duct,
    Pipe,
    Fitting,
    Equipment,
    Opening,
    Accessory,
    Branch,
    Lighting,
    CableTray,
    OpenEndAccessory
}

/// <summary>
/// One underside level of a cut element. <see cref="ReachLeftMm"/> and
/// <see cref="ReachRightMm"/> record how far the underside extends to its left
/// and right; unless set they equal <paramref name="LeftMm"/> and
/// <paramref name="RightMm"/>.
/// </summary>
public readonly record struct SectionUnderside(
    double LeftMm,
    double RightMm,
    double HeightMm,
    SectionReferenceTarget Target)
{
    /// <summary>
    /// The default is copied from LeftMm only when the struct is built; a with-expression that
    /// changes LeftMm keeps the old reach, so set both together. Reach takes part in equality, so
    /// undersides with equal edges but different reach compare unequal.
    /// </summary>
    public double ReachLeftMm { get; init; } = LeftMm;

    /// <summary>
    /// Same rule as the left reach: it defaults to RightMm at construction and is not recomputed
    /// when RightMm is later changed through with.
    /// </summary>
    public double ReachRightMm { get; init; } = RightMm;
}

/// <summary>
/// One element's projected cut data: its outline in the local section-X [mm] /
/// elevation-Z [mm] plane, endpoint classification, every underside level, any
/// logical connections, plan-drawn lines, and duct length.
///
/// <para><see cref="DuctLengthMm"/> is the per-ELEMENT length — the element's own
/// run piece length — and may be null.</para>
/// </summary>
public sealed record SectionElement(
    long ElementId,
    SectionElementKind Kind,
    Galvoto.Compute.Placement.Math.Rect2D OutlineMm,
    IReadOnlyList<SectionUnderside> Undersides,
    IReadOnlyList<long> ConnectedIds,
    IReadOnlyList<SectionDrawnLine> DrawnLinesMm,
    double? DuctLengthMm);

/// <summary>
/// One Building Storey's elevation band in the section drawing's own elevation-Z
/// space (mm).
/// </summary>
public sealed record SectionLevel(long ElementId, string Name, double HeightMm);

/// <summary>
/// Every input the pure section dimensioner needs.
/// </summary>
public sealed record SectionDimensionInput(
    IReadOnlyList<SectionElement> Elements,
    IReadOnlySet<long> SelectedElementIds,
    IReadOnlyList<SectionLevel> Levels,
    IReadOnlySet<(long, long)> DimensionedPairs);

/// <summary>
/// One horizontal-dimension run piece: the element it belongs to plus its
/// underside at the chain level.
/// </summary>
public readonly record struct SectionRunPiece(long ElementId, SectionUnderside Underside);
