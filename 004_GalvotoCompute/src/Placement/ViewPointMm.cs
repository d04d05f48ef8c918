using System.Text.Json.Serialization;

namespace Galvoto.Compute.Placement;
using Galvoto.Compute.Placement.Math;

/// <summary>
/// View-local 2D coordinate plus distance from the current plan.
/// Consumers must handle positive/negative depths according to the active view.
/// </summary>
public readonly record struct ViewPointMm(double X, double Y, double DepthMm)
{
    /// <summary>
    /// X/Y projection on the active view plane without converting back to
    /// document coordinates.
    /// </summary>
    [JsonIgnore]
    public Point2D Position => new(X, Y);
}
