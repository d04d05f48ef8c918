/*
 * Holds the output of a secondary legal-area search: the model, sweep events, slabs, legal areas
 * and candidate centers, each copied into a read-only snapshot when built, plus an optional leader
 * frame and three internal slots for lazy-search helpers.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Galvoto.Compute.Placement.Overflow;

namespace Galvoto.Compute.Placement.Secondary
{
    /// <summary>
    /// Record equality compares every property, and the list properties compare by reference, so
    /// two separately constructed results are unequal even with equal contents.
    /// </summary>
    public sealed record SecondaryLegalAreaSearchResult
    {		
    	public SecondaryLegalAreaSearchResult(
        SecondaryCenterSpaceModel model,
        IReadOnlyList<SecondarySweepEvent> sweepEvents,
        IReadOnlyList<SecondarySweepSlab> slabs,
        IReadOnlyList<SecondaryLegalArea> legalAreas,
        IReadOnlyList<SecondaryCandidateCenter> candidateCenters,
        OverflowVisualFrame? leaderVisualFrame = null)
    {
        Guard.ThrowIfNull(model, nameof(model));
        Guard.ThrowIfNull(sweepEvents, nameof(sweepEvents));
        Guard.ThrowIfNull(slabs, nameof(slabs));
        Guard.ThrowIfNull(legalAreas, nameof(legalAreas));
        Guard.ThrowIfNull(candidateCenters, nameof(candidateCenters));
        Model = model;
        // ToArray copies the caller's list, so later changes to that list do not show through
        // these properties.
        SweepEvents = new ReadOnlyCollection<SecondarySweepEvent>(sweepEvents.ToArray());
        Slabs = new ReadOnlyCollection<SecondarySweepSlab>(slabs.ToArray());
        LegalAreas = new ReadOnlyCollection<SecondaryLegalArea>(legalAreas.ToArray());
        CandidateCenters = new ReadOnlyCollection<SecondaryCandidateCenter>(candidateCenters.ToArray());
        LeaderVisualFrame = leaderVisualFrame;
	}

        /// <summary>
        /// These three internal slots stay settable after construction and are null until assigned.
        /// </summary>
        internal SecondaryCandidateFactory? CandidateFactory { get; set; }

        internal SecondaryLegalAreaStream? AreaStream { get; set; }

        internal SecondaryLazySearchStats? LazyStats { get; set; }

        public SecondaryCenterSpaceModel Model { get; }

        public IReadOnlyList<SecondarySweepEvent> SweepEvents { get; }

        public IReadOnlyList<SecondarySweepSlab> Slabs { get; }

        public IReadOnlyList<SecondaryLegalArea> LegalAreas { get; }

        public IReadOnlyList<SecondaryCandidateCenter> CandidateCenters { get; }

        public OverflowVisualFrame? LeaderVisualFrame { get; }
	}
}
