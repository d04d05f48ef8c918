using System.Collections.Generic;

using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// One stretch of a run, together with the reason the run is cut where it
/// begins.
/// </summary>
public sealed record PipeRunStretch
{
    /// <summary>
    /// The run this is part of.
    /// </summary>
    public required string RunId { get; init; }

    /// <summary>
    /// Its place in the run.
    /// </summary>
    public required int PositionInRun { get; init; }

    /// <summary>
    /// What cuts the run where this stretch begins. <see cref="PipeRunStretchCut.RunStart"/>
    /// when nothing does.
    /// </summary>
    public required PipeRunStretchCut Cut { get; init; }

    /// <summary>
    /// How it meets the pipe before it.
    /// </summary>
    public PipeRunStep Step { get; init; }

    /// <summary>
    /// The pipes it is made of.
    /// </summary>
    public required IReadOnlyList<ElementKey> PipeIds { get; init; }

    /// <summary>
    /// The size the stretch is made at, or <c>null</c> where none of its pipes
    /// could be read.
    /// </summary>
    public required double? DiameterMm { get; init; }

    /// <summary>
    /// Where the stretch starts.
    /// </summary>
    public required RawPoint Start { get; init; }

    /// <summary>
    /// Where the stretch ends.
    /// </summary>
    public required RawPoint End { get; init; }

    /// <summary>
    /// How long the stretch is.
    /// </summary>
    public required double LengthMm { get; init; }

    /// <summary>
    /// The elevation the stretch lies at.
    /// </summary>
    public PipeElevation Level { get; init; }
}
