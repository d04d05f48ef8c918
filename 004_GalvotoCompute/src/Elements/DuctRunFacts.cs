/*
 * Immutable facts placing one duct segment within its run.
 */
namespace Galvoto.Compute.Elements;

public sealed record DuctRunFacts
{
    public required string RunId { get; init; }

    public required int PositionInRun { get; init; }

    public required int RunSegmentCount { get; init; }
}
