/*
 * Immutable pairing of a crop boundary and a view depth range; the constructor rejects null for
 * either, so both properties are always set.
 */
namespace Galvoto.Compute.Placement;

public sealed record ViewModelDisplayLimits
{
    public ViewModelDisplayLimits(
        PlacementCropBoundary boundary,
        ViewDepthRange depthRange)
    {
        Boundary = boundary ?? throw new ArgumentNullException(nameof(boundary));
        DepthRange = depthRange ?? throw new ArgumentNullException(nameof(depthRange));
    }

    public PlacementCropBoundary Boundary { get; }
    public ViewDepthRange DepthRange { get; }
}
