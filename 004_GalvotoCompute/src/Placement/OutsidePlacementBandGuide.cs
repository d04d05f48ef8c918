/*
 * Pairs one band value D with its list of center ranges.
 */
namespace Galvoto.Compute.Placement;

public sealed record OutsidePlacementBandGuide(
    double D,
    IReadOnlyList<OutsidePlacementCenterRange> CenterRanges);
