/*
 * One signature shared by RunCount runs, with the id and node ids of a single example run.
 */
namespace Galvoto.Compute.Conduit.DebugSurvey;

public sealed record SignaturePattern
{
    public required string Signature { get; init; }
    public required int RunCount { get; init; }
    public required long ExampleRunId { get; init; }
    public required IReadOnlyList<long> ExampleNodeIds { get; init; }
}
