using System;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Represents an explicit view projection result or failure.
/// </summary>
public sealed record ViewElementPlacementProjectionResult
{
    /// <summary>
    /// The constructor is private, so results come only from the factories. Geometry is non-null
    /// exactly when Failure is None.
    /// </summary>
    private ViewElementPlacementProjectionResult(
        ElementPlacementGeometry? geometry,
        ViewElementPlacementProjectionFailure failure)
    {
        Geometry = geometry;
        Failure = failure;
    }

    /// <summary>
    /// Gets the projected geometry, or null when placement failed.
    /// </summary>
    public ElementPlacementGeometry? Geometry { get; }

    /// <summary>
    /// Gets the projection failure reason.
    /// </summary>
    public ViewElementPlacementProjectionFailure Failure { get; }

    /// <summary>
    /// Creates a successful projection result.
    /// </summary>
    public static ViewElementPlacementProjectionResult Success(
        ElementPlacementGeometry geometry)
    {
        return new ViewElementPlacementProjectionResult(
            geometry ?? throw new ArgumentNullException(nameof(geometry)),
            ViewElementPlacementProjectionFailure.None);
    }

    /// <summary>
    /// Creates a failed projection result for an explicit reason.
    /// </summary>
    public static ViewElementPlacementProjectionResult Fail(
        ViewElementPlacementProjectionFailure failure)
    {
        // None is reserved for success. Enum.IsDefined also rejects integers cast to the enum that
        // are not named members.
        if (failure == ViewElementPlacementProjectionFailure.None ||
            !Enum.IsDefined(
                typeof(ViewElementPlacementProjectionFailure), failure))
        {
            throw new ArgumentOutOfRangeException(nameof(failure));
        }

        return new ViewElementPlacementProjectionResult(null, failure);
    }
}
