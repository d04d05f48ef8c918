namespace Galvoto.Compute.Placement.Conventions;

/// <summary>
/// Horizontal placement bias applied to a composed tag center, named after the
/// dimension's text-anchor alignment.
/// </summary>
public enum HorizontalPlacementBias
{
    /// <summary>
    /// Members take implicit values 0, 1, 2, so default(HorizontalPlacementBias) is Left, not the
    /// identity Center; only the record's parameter default yields Center.
    /// </summary>
    Left, Center, Right
}

/// <summary>
/// Vertical placement bias applied to a composed tag center, named after the
/// dimension's text-anchor alignment.
/// </summary>
public enum VerticalPlacementBias
{
    /// <summary>
    /// As with the horizontal bias, default(VerticalPlacementBias) is Top; Center comes only from
    /// the record's parameter default.
    /// </summary>
    Top, Center, Bottom
}

/// <summary>
/// A per-content-type placement bias, applied to the composed tag center before
/// compilation. It layers on top of any explicit coordinate, never replaces
/// one.
/// </summary>
/// <param name="Horizontal">Horizontal bias; defaults to
/// <see cref="HorizontalPlacementBias.Center"/> (the identity bias).</param>
/// <param name="Vertical">Vertical bias; defaults to
/// <see cref="VerticalPlacementBias.Center"/> (the identity bias).</param>
/// <remarks>
/// A record rather than a tuple so the per-type map serializes cleanly.
/// </remarks>
public sealed record PlacementBias(
    HorizontalPlacementBias Horizontal = HorizontalPlacementBias.Center,
    VerticalPlacementBias Vertical = VerticalPlacementBias.Center);
