using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Topology;

/// <summary>
/// View context reused for traversal tie-breaking.
/// </summary>
public sealed record DuctRunOrderingContext
{
    /// <summary>
    /// Raw view context supplied by the pipeline.
    /// </summary>
    public required RawViewContext ViewContext { get; init; }

    /// <summary>
    /// View right axis projected onto the XY plane when available.
    /// </summary>
    public Vector2D? ViewRight { get; init; }

    /// <summary>
    /// View up axis projected onto the XY plane when available.
    /// </summary>
    public Vector2D? ViewUp { get; init; }
}
