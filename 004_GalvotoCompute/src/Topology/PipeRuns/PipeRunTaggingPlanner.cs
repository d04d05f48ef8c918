using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Topology.PipeRuns;

/// <summary>
/// One tag to place: the run and stretch it belongs to, the pipe it sits on and the point.
/// </summary>
public sealed record PipeRunTag
{
    /// <summary>
    /// Tags are ordered by this first, then by StretchPositionInRun.
    /// </summary>
    public required string RunId { get; init; }

    /// <summary>Of the run; orders the tags with <see cref="RunId"/>.</summary>
    public required int StretchPositionInRun { get; init; }

    /// <summary>
    /// At lies on this pipe. Alternatives name other pipes of the same stretch that could carry the
    /// tag instead.
    /// </summary>
    public required ElementKey PipeId { get; init; }

    /// <summary>The key the tags of one stretch share; may be absent.</summary>
    public string? GroupingStretchKey { get; init; }

    /// <summary>The reasons this tag is placed; a tag may carry several.</summary>
    public required IReadOnlyList<PipeRunTagReason> Reasons { get; init; }

    /// <summary>The carrier's diameter, for the tag's code.</summary>
    public required double? DiameterMm { get; init; }

    /// <summary>Set on an elevation tag, otherwise null; names the level to write.</summary>
    public PipeElevation? Level { get; init; }

    /// <summary>Where the tag is placed on its pipe.</summary>
    public required RawPoint At { get; init; }

    /// <summary>
    /// Other (pipe, point) hosts in the stretch this tag could be placed on. Empty for a lone
    /// carrier's tag.
    /// </summary>
    public IReadOnlyList<PipeRunTagHost> Alternatives { get; init; } = Array.Empty<PipeRunTagHost>();
}

/// <summary>One host a tag is placed on: its pipe and the exact point the tag sits at.</summary>
public sealed record PipeRunTagHost(ElementKey PipeId, RawPoint At, string GroupingStretchKey);

/// <summary>
/// One phase's decision for one built stretch: a tag emitted, or the reason it is
/// missing.
/// </summary>
public sealed record PipeRunStretchDecision
{
    /// <summary>
    /// The ledger is ordered by this first, then by PositionInRun.
    /// </summary>
    public required string RunId { get; init; }

    /// <summary>Of the run; orders the ledger by run first and then by stretch position within it.</summary>
    public required int PositionInRun { get; init; }

    public required PipeRunStretchCut Cut { get; init; }

    /// <summary>The pipes of this stretch.</summary>
    public required IReadOnlyList<ElementKey> PipeIds { get; init; }

    public required double LengthMm { get; init; }
    /// <summary>
    /// Null where no diameter is known for the stretch.
    /// </summary>
    public required double? DiameterMm { get; init; }

    /// <summary>The level of the stretch, or null where it has none.</summary>
    public required double? LevelMm { get; init; }

    /// <summary>The conditions the stretch meets.</summary>
    public required IReadOnlyList<PipeRunTagReason> Reasons { get; init; }

    /// <summary>
    /// Says whether a tag was emitted. When none was, CarrierPipeId and GroupingStretchKey may stay
    /// unset, and Outcome gives the reason.
    /// </summary>
    public required PipeRunStretchOutcome Outcome { get; init; }

    /// <summary>The pipe a tag belongs on, if any.</summary>
    public ElementKey? CarrierPipeId { get; init; }

    /// <summary>The key the stretch's tags are grouped by; may be absent.</summary>
    public string? GroupingStretchKey { get; init; }

    /// <summary>Every pipe of the stretch that could host a tag.</summary>
    public IReadOnlyList<ElementKey> EligiblePipeIds { get; init; } = Array.Empty<ElementKey>();
}

/// <summary>The set to place, and the record of where none was.</summary>
public sealed record PipeRunTagPlan(
    IReadOnlyList<PipeRunTag> Tags,
    IReadOnlyList<PipeRunStretchDecision> Ledger);
