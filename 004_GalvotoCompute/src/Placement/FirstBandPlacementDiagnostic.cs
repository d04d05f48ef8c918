/*
 * Groups a tag footprint, center point and band value with its blocker records.
 */
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement;

public sealed record FirstBandPlacementDiagnostic(
    TagFootprint2D TagFootprint,
    Point2D Center,
    double BandD,
    IReadOnlyList<FirstBandCollisionBlocker> Blockers);
