using System.Diagnostics.CodeAnalysis;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Dimensioning;

/// <summary>The pipe inputs: pipeline data, selected pipes, grids, view frame,
/// angle limits, and the end-side reach allowance.</summary>
public sealed record PipeDimensionEmissionInput(
    RawPipelineData Raw,
    IReadOnlySet<ElementKey> SelectedPipeIds,
    IReadOnlyList<DimensionGrid> Grids,
    ViewCoordinateFrame ViewFrame,
    PipeAngleLimits AngleLimits,
    double ReachPastEndMm = 0);

/// <summary>Sub-piece geometry of a pipe.</summary>
public sealed record PipeDimensionPiece(long PipeId, Point2D StartMm, Point2D EndMm);
