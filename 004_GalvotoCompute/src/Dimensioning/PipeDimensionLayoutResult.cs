using System.Collections.Generic;

namespace Galvoto.Compute.Dimensioning;

/// <summary>One bundle's stack of pipe dimension placements.</summary>
public sealed record PipeDimensionStack(string StackId, string BundleId, IReadOnlyList<PipeDimensionPlacement> Placements);

/// <summary>One pipe dimension with its footprint on the sheet.</summary>
public sealed record PipeDimensionPlacement(
    string LegId,
    long PipeId,
    long GridId,
    DimensionFootprint Footprint,
    bool TextPastGrid);

/// <summary>A pipe dimension that could not be placed, with the pipes it concerns and the reason.</summary>
public sealed record PipeDimensionUnplaced(
    string LegId,
    long GridId,
    IReadOnlyList<long> PipeIds,
    PipeDimensionUnplacedReason Reason);

/// <summary>
/// Result of one layout run: a stack of placed pipe dimensions for each bundle, plus the dimensions
/// that found no room, each listing its pipes and the reason.
/// </summary>
public sealed record PipeDimensionLayoutResult(
    IReadOnlyList<PipeDimensionStack> Stacks,
    IReadOnlyList<PipeDimensionUnplaced> Unplaced);
