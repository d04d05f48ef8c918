using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// A joint between a pipe of a run and another pipe it reaches, directly or through fittings, with the point where the two meet.
/// </summary>
public sealed record PipeRunJoint
{
    /// <summary>The pipe the joint is reached from.</summary>
    public required PipeRunInputNode From { get; init; }

    /// <summary>The pipe the joint reaches.</summary>
    public required PipeRunInputNode To { get; init; }

    /// <summary>Where the two pipes meet: the midpoint between their nearest connectors, in millimetres of the view's own model.</summary>
    public required RawPoint At { get; init; }
}
