using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>Final committed-tag relocation output for one inactive leader route.</summary>
/// <param name="Route">Validated route whose endpoint may move away from overlapping committed footprints.</param>
/// <param name="RelocationCenters">Stable final shifted coordinates of committed tags that required bounded relocation.</param>
/// <param name="TimedOut">True when the cooperative deadline interrupted bounded relocation search.</param>
internal sealed record SecondaryLeaderTagClearanceResult(
    SecondaryCustomLeaderRoute Route,
    IReadOnlyList<Point2D> RelocationCenters,
    bool TimedOut = false);
