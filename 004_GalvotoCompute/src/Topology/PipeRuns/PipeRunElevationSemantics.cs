/*
 * Records an elevation change between two elements of a run: each end's centreline with optional
 * bottom and top, where it occurs, how many pipes it crosses, and a suppression state that decides
 * taggability.
 */
using System.Runtime.CompilerServices;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

public sealed record PipeElevation
{
    public required double CentrelineMm { get; init; }

    /// <summary>
    /// Required but nullable, so callers must set it explicitly, even if only to null.
    /// </summary>
    public required double? BottomMm { get; init; }

    public required double? TopMm { get; init; }
}

public sealed record PipeRunElevationChange
{
    public required string RunId { get; init; }

    public required Elements.ElementKey FromElementId { get; init; }

    public required Elements.ElementKey ToElementId { get; init; }

    public required PipeElevation From { get; init; }

    public required PipeElevation To { get; init; }

    public required RawPoint At { get; init; }

    public required int PipesCrossed { get; init; }

    public required PipeRunElevationSuppression Suppression { get; init; }

    /// <summary>
    /// Any suppression value other than None makes the change untaggable.
    /// </summary>
    public bool IsTaggable => Suppression == PipeRunElevationSuppression.None;
}
