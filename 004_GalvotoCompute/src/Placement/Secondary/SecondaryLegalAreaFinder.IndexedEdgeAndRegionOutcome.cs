using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Secondary
{
    /// <summary>
    /// Finds feasible secondary-center areas. The ordered exit lists, safe edges, and
    /// transformed polygons have already been built once before the sweep.
    /// </summary>
    public static partial class SecondaryLegalAreaFinder
    {
        private readonly partial record struct IndexedEdge(
            HostFrameEdge Edge,
            double CrossMin,
            double CrossMax);

        /// <summary>
        /// Per-region result, so the sweep can tell a bound that skips one region from one that
        /// ends the sweep, and from a timeout.
        /// </summary>
        private enum RegionProcessOutcome
        {
            Completed,
            SkippedByBound,
            StoppedByBound,
            TimedOut,
        }
    }
}
