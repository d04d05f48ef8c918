/*
 * Defines immutable records for the results of a secondary placement search: legal areas on one
 * boundary side, each carrying its outline in two frames; candidate centers that carry the index
 * of a legal area and their side; and internal search counters. Each public constructor checks
 * indices, bounds and vertex counts before assigning anything, so a bad argument throws and no
 * partial record exists. Polygons are held as arrays behind read-only wrappers, and the centers'
 * outward distance is clamped to zero or more.
 */
using System.Collections.ObjectModel;
using Clipper2Lib;
using Galvoto.Compute.Placement.Math;
using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Placement.Secondary
{
    /// <summary>
    /// Simply connected outward region on one constraint-owner boundary side.
    /// Model and host-frame polygons are copied into read-only collections.
    /// </summary>
    public sealed record SecondaryLegalArea
    {
        /// <summary>Creates a legal area after index, vertex-count, and bound checks.</summary>
        public SecondaryLegalArea(
            SecondarySearchRegionSide side,
            int areaIndex,
            double outwardDistanceLoMm,
            double outwardDistanceHiMm,
            SecondaryLegalCrossInterval crossInterval,
            IReadOnlyList<Point2D> boundaryPolygonHostFrame,
            IReadOnlyList<Point2D> boundaryPolygonModel,
            double conservativeLeaderLowerBoundMm,
            double conservativeRouteLeaderLowerBoundMm)
        {
            // Null checks come first so that the array conversion below never runs on a null list.
            Guard.ThrowIfNull(boundaryPolygonHostFrame, nameof(boundaryPolygonHostFrame));
            Guard.ThrowIfNull(boundaryPolygonModel, nameof(boundaryPolygonModel));
            // Zero is a valid index; only negative values are rejected.
            if (areaIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(areaIndex), areaIndex, "Area index cannot be negative.");

            // Zero lower bounds are accepted; only values below zero throw.
            if (conservativeLeaderLowerBoundMm < 0.0)
                throw new ArgumentOutOfRangeException(nameof(conservativeLeaderLowerBoundMm), conservativeLeaderLowerBoundMm, "Leader lower bound cannot be negative.");

            if (conservativeRouteLeaderLowerBoundMm < 0.0)
                throw new ArgumentOutOfRangeException(nameof(conservativeRouteLeaderLowerBoundMm), conservativeRouteLeaderLowerBoundMm, "Route leader lower bound cannot be negative.");

            // An argument that is already an array is used as it is. Any other list is copied with
            // ToArray, so the length checks and the wrappers below work on arrays.
            var host = boundaryPolygonHostFrame as Point2D[] ?? boundaryPolygonHostFrame.ToArray();
            var model = boundaryPolygonModel as Point2D[] ?? boundaryPolygonModel.ToArray();
            // Both polygons need at least three vertices. For example, a two-vertex model polygon
            // throws even when the host polygon has five.
            if (host.Length < 3 || model.Length < 3)
                throw new ArgumentException("Legal-area boundary requires at least three vertices.", nameof(boundaryPolygonHostFrame));

            // The outward distances and the cross interval are stored as given, without range
            // checks.
            Side = side;
            AreaIndex = areaIndex;
            OutwardDistanceLoMm = outwardDistanceLoMm;
            OutwardDistanceHiMm = outwardDistanceHiMm;
            CrossInterval = crossInterval;
            BoundaryPolygonHostFrame = new ReadOnlyCollection<Point2D>(host);
            BoundaryPolygonModel = new ReadOnlyCollection<Point2D>(model);
            ConservativeLeaderLowerBoundMm = conservativeLeaderLowerBoundMm;
            ConservativeRouteLeaderLowerBoundMm = conservativeRouteLeaderLowerBoundMm;
        }

        /// <summary>
        /// With-expressions on this record copy these values without re-running the constructor
        /// checks.
        /// </summary>
        public SecondarySearchRegionSide Side { get; }
        public int AreaIndex { get; }
        public double OutwardDistanceLoMm { get; }
        public double OutwardDistanceHiMm { get; }
        public SecondaryLegalCrossInterval CrossInterval { get; }
        public IReadOnlyList<Point2D> BoundaryPolygonHostFrame { get; }
        public IReadOnlyList<Point2D> BoundaryPolygonModel { get; }
        public double ConservativeLeaderLowerBoundMm { get; }
        public double ConservativeRouteLeaderLowerBoundMm { get; }
    }

    /// <summary>
    /// Strictly interior center emitted by the secondary sweep.
    /// </summary>
    public sealed record SecondaryCandidateCenter
    {
        /// <summary>Creates a center after index, distance, and bound checks.</summary>
        public SecondaryCandidateCenter(
            Point2D centerModel,
            Point2D centerHostFrame,
            SecondarySearchRegionSide side,
            int legalAreaIndex,
            int stableOrderIndex,
            int areaCandidateOrderIndex,
            double outwardDistanceMm,
            double conservativeLeaderLowerBoundMm,
            SecondaryCandidateCenterKind kind)
        {
            // All three order indices allow zero and reject negatives.
            if (legalAreaIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(legalAreaIndex), legalAreaIndex, "Legal area index cannot be negative.");

            if (stableOrderIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(stableOrderIndex), stableOrderIndex, "Stable order index cannot be negative.");

            if (areaCandidateOrderIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(areaCandidateOrderIndex), areaCandidateOrderIndex, "Area candidate order index cannot be negative.");

            // This allows a small negative tolerance. For example, -0.005 is accepted and stored
            // as 0 by the clamp below, while -0.02 throws.
            if (outwardDistanceMm < -0.01)
                throw new ArgumentOutOfRangeException(nameof(outwardDistanceMm), outwardDistanceMm, "Outward distance cannot be negative.");

            if (conservativeLeaderLowerBoundMm < 0.0)
                throw new ArgumentOutOfRangeException(nameof(conservativeLeaderLowerBoundMm), conservativeLeaderLowerBoundMm, "Leader lower bound cannot be negative.");

            CenterModel = centerModel;
            CenterHostFrame = centerHostFrame;
            Side = side;
            LegalAreaIndex = legalAreaIndex;
            StableOrderIndex = stableOrderIndex;
            AreaCandidateOrderIndex = areaCandidateOrderIndex;
            // The clamp keeps the stored distance at zero or more after the tolerant check above.
            OutwardDistanceMm = System.Math.Max(0.0, outwardDistanceMm);
            ConservativeLeaderLowerBoundMm = conservativeLeaderLowerBoundMm;
            Kind = kind;
        }

        /// <summary>
        /// With-expressions on this record can set these values without the constructor's checks or
        /// the distance clamp.
        /// </summary>
        public Point2D CenterModel { get; }
        public Point2D CenterHostFrame { get; }
        public SecondarySearchRegionSide Side { get; }
        public int LegalAreaIndex { get; }
        public int StableOrderIndex { get; }
        public int AreaCandidateOrderIndex { get; }
        public double OutwardDistanceMm { get; }
        public double ConservativeLeaderLowerBoundMm { get; }
        public SecondaryCandidateCenterKind Kind { get; }
    }

    /// <summary>
    /// Holds the counts of search work done, with a flag for a timeout. TimedOut is false unless a
    /// caller passes it.
    /// </summary>
    internal sealed record SecondaryLazySearchStats(
        int RegionsVisited,
        int SweepEvents,
        int Slabs,
        int LegalAreas,
        int RegionsSkippedByBound,
        int StoppedRegions,
        bool TimedOut = false);
}
