/*
 * Immutable facts about how a duct meets a view.
 */
namespace Galvoto.Compute.Elements;

public sealed record DuctViewGeometryFacts
{
    public required bool CrossesViewCutPlane { get; init; }

    /// <summary>
    /// Required yet nullable, so every initializer must set it, even if only to null.
    /// </summary>
    public required VerticalContinuationDirection? ContinuationDirection { get; init; }
}
