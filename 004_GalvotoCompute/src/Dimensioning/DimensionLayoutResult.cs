using System.Collections.Generic;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Joint result of a multi-request layout: one shared <see cref="DimensionJointResult"/>
/// covering every per-request layout.
/// </summary>
public sealed record DimensionLayoutResult(
    IReadOnlyList<DimensionRequestLayout> Requests,
    DimensionJointResult Solution)
{
    /// <summary>Time spent in the stage (ms).</summary>
    public string StageMs { get; init; } = "";
}
