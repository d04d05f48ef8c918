/*
 * Readonly struct record for one interval from MinT to MaxT, with no check on their order.
 */
namespace Galvoto.Compute.Placement;

public readonly record struct OutsidePlacementCenterRange(double MinT, double MaxT);
