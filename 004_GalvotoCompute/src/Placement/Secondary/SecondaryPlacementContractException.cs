namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Thrown when a secondary geometry contract step fails.
/// </summary>
public sealed class SecondaryPlacementContractException : Exception
{
    public SecondaryPlacementContractException(string step, Exception innerException)
        : base($"Secondary geometry contract failed during '{step}'.", innerException)
    {
        // Kept apart from the message so callers can branch on the failed step without parsing
        // text.
        Step = step;
    }

    public string Step { get; }
}
