/*
 * Settings for a pipeline run, with the view scale defaulting to 50.
 */
namespace Galvoto.Compute.Elements;

public sealed record PipelineRunContext(
    PipelineViewKind ViewKind)
{
    public double ViewScale { get; init; } = 50.0;
}
