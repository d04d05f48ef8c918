using System.Collections.Generic;

namespace Galvoto.Compute.Topology.PipeGrouping;

/// <summary>
/// A continuous run of pipes in a group that does not exceed the local-gap ratio threshold.
/// </summary>
/// <param name="GroupId">Zero-based group index.</param>
/// <param name="AlongStartMm">Start along-run position of the stretch.</param>
/// <param name="AlongEndMm">End along-run position of the stretch.</param>
/// <param name="Members">Group members within this stretch.</param>
public sealed record PipeStretch(
    int GroupId,
    double AlongStartMm,
    double AlongEndMm,
    IReadOnlyList<PipeGroupMember> Members)
{
    /// <summary>
    /// Example: a stretch from 500 to 4500 has length 4000. A start past the end gives a negative
    /// value.
    /// </summary>
    public double LengthMm => AlongEndMm - AlongStartMm;
}
