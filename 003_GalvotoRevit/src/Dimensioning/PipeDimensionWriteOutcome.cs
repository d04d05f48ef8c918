/*
 * Records the outcome of writing one dimension between a pipe and a grid.
 */
namespace Galvoto.Revit.Dimensioning;

public sealed record PipeDimensionWriteOutcome(
    string LegId,
    long PipeId,
    long GridId,
    DimensionWriteStatus Status,
    long? DimensionId,
    string Detail);
