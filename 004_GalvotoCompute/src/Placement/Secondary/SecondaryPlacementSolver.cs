/*
 * Chooses one placement for a rigid group of secondary tags around a host: it searches candidate
 * group centers, keeps every center that passes collision, routing and length checks, ranks the
 * survivors, and builds the placed members from the winner. Solve picks one of three search modes:
 * a ready list of centers searched in ascending lower-bound order, candidates produced per legal
 * area and merged through a sorted pending set, or an area stream driven by its own Run method.
 * All three modes share the same pruning rule: the length to beat is the incumbent's leader
 * length, or the configured maximum while nothing is accepted. All three also share
 * TryEvaluateCandidate and a per-solve cache keyed by center point. FinishFromRankedAccepted then
 * refines the top entry: it re-picks the member that carries the leader and searches, under a time
 * limit, for a nearby center whose leader keeps clear of fixed tags.
 */
using System.Diagnostics;
using System.Linq;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement.Math;
using Galvoto.Compute.Placement.Overflow;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Placement.Zones;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// Deterministically searches the finite legal-area candidate set.  The solver
/// evaluates candidates in exact route-bound order and stops only when an
/// unevaluated candidate provably cannot strictly improve the incumbent.
/// </summary>
public static class SecondaryPlacementSolver
{
	/// <summary>
	/// Slack used by CannotBeat, by the area-versus-pending choice and by relocation ranking.
	/// Bounds within this distance of the value to beat still count as able to tie, so they are
	/// evaluated rather than pruned.
	/// </summary>
	private const double LeaderBoundToleranceMm = 0.000000000001;

	/// <summary>
	/// Wraps a plain rectangle as a PlacementCropBoundary and forwards every other argument
	/// unchanged to the main overload.
	/// </summary>
	public static SecondaryGroupPlacementResult Solve(
		SecondaryLegalAreaSearchResult search,
		SpatialIndex spatialIndex,
		GlobalPlacementSettings settings,
		Rect2D cropBoundary,
		IReadOnlyList<SafeEdge> safeEdges,
		SecondaryLeaderLimits? leaderLimits = null) =>
		Solve(
			search,
			spatialIndex,
			settings,
			PlacementCropBoundary.FromRect(cropBoundary),
			safeEdges,
			leaderLimits);

	/// <summary>
	/// Validates the inputs and then dispatches. A search carrying an AreaStream goes to
	/// SolveStreamed, which also needs a factory. A search carrying only a CandidateFactory goes to
	/// SolveDeferred. Any other search is handled here from its precomputed CandidateCenters list.
	/// </summary>
	public static SecondaryGroupPlacementResult Solve(
		SecondaryLegalAreaSearchResult search,
		SpatialIndex spatialIndex,
		GlobalPlacementSettings settings,
		PlacementCropBoundary cropBoundary,
		IReadOnlyList<SafeEdge> safeEdges,
		SecondaryLeaderLimits? leaderLimits = null)
	{
		Guard.ThrowIfNull(search, nameof(search));
		Guard.ThrowIfNull(spatialIndex, nameof(spatialIndex));
		Guard.ThrowIfNull(settings, nameof(settings));
		Guard.ThrowIfNull(cropBoundary, nameof(cropBoundary));
		Guard.ThrowIfNull(safeEdges, nameof(safeEdges));
		// Without caller limits, the default maximum leader length is the value to beat until a
		// first candidate is accepted.
		var limits = leaderLimits ?? SecondaryLeaderLimits.Default;

		var model = search.Model;
		var layout = model.Layout;
		var group = layout.SourceGroup;
		// Reads the first candidate of the source group, so the group must hold at least one
		// candidate before any mode runs.
		var anchorGeometry = group.Candidates[0].Geometry;
		using var solveTiming = SecondaryPlacementDiagnosticsLogger.BeginTiming(
			"secondary.solver.total");

		// The stream check comes first, so a search with both a stream and a factory always takes
		// the streamed path.
		if (search.AreaStream is not null)
			return SolveStreamed(
				search, spatialIndex, settings, cropBoundary, safeEdges, limits);

		if (search.CandidateFactory is not null)
		{
			return SolveDeferred(
				search,
				spatialIndex,
				settings,
				cropBoundary,
				safeEdges,
				limits);
		}

		var diagnosticsEnabled = SecondaryPlacementDiagnosticsLogger.Enabled;
		// An empty center list or no safe edges means nothing can be routed, so the solve fails
		// before any detector or cache is built.
		if (search.CandidateCenters.Count == 0 || safeEdges.Count == 0)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_RESULT host={group.HostElementId} success=false " +
				$"candidateCenters={search.CandidateCenters.Count} safeEdges={safeEdges.Count} " +
				"reason=missing-search-input");
			return SecondaryGroupPlacementResult.CreateFailure(group);
		}

		var detector = new CollisionDetector(spatialIndex, settings, cropBoundary);
		var profile = EntryCollisionRules.BuildStrictProfile(settings);
		var hostDistanceShapes = SecondaryCandidateValidator.PrepareHostDistanceShapes(anchorGeometry);
		var evaluationCache = new CandidateEvaluationCache();
		List<SecondaryCandidateCenter> ordered;
		using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
			"secondary.solver.order-candidates"))
		{
			// Sorts ascending by the conservative leader lower bound, with the later keys only
			// breaking ties deterministically. The early break below depends on this bound-first
			// order.
			ordered = search.CandidateCenters
				.OrderBy(c => c.ConservativeLeaderLowerBoundMm)
				.ThenBy(c => (int)c.Side)
				.ThenBy(c => c.OutwardDistanceMm)
				.ThenBy(c => c.LegalAreaIndex)
				.ThenBy(c => c.AreaCandidateOrderIndex)
				.ThenBy(c => c.StableOrderIndex)
				.ToList();
		}

		BestAccepted? best = null;
		var acceptedCandidates = new List<BestAccepted>();
		int evaluated = 0, branchAndBoundStops = 0;
		var rejections = new CandidateRejections();
		int accepted = 0;
		var rejectionExamples = new List<string>(capacity: 8);

		foreach (var candidate in ordered)
		{
			// Stops at the first candidate whose bound strictly exceeds the length to beat plus
			// the tolerance. For example, with the incumbent at 120 mm, a bound of 120 mm is still
			// evaluated because it can tie and win on later keys, while 120.5 mm ends the scan.
			if (CannotBeat(
				candidate.ConservativeLeaderLowerBoundMm,
				LeaderLengthToBeat(best, limits)))
			{
				branchAndBoundStops++;
				break; // every later candidate has a greater-or-equal bound
			}

			evaluated++;
			if (!TryEvaluateCandidate(
				model,
				layout,
				spatialIndex,
				detector,
				profile,
				hostDistanceShapes,
				safeEdges,
				candidate,
				search.LeaderVisualFrame,
				settings.SecondaryLeaderMinimumFirstLegMm,
				settings.LeaderAttachmentSides,
				limits.MaxLeaderLengthMm,
				diagnosticsEnabled,
				null,
				evaluationCache,
				out var evaluated_,
				out var failureKind,
				out var failureReason))
			{
				// Tallies the failure kind. At most eight human-readable examples are kept, and
				// only when diagnostics are on.
				rejections.Count(failureKind);
				if (diagnosticsEnabled && rejectionExamples.Count < 8)
					rejectionExamples.Add(
						$"center=({candidate.CenterModel.X:F1},{candidate.CenterModel.Y:F1}) " +
						$"side={candidate.Side} reason={failureReason ?? "collision"}");
				continue;
			}

			accepted++;
			// Every accepted candidate is kept, not just the incumbent, because
			// FinishFromRankedAccepted re-sorts the whole list before refining the winner.
			acceptedCandidates.Add(evaluated_!);
			if (best is null || IsBetter(evaluated_!, best))
				best = evaluated_;
		}

		if (diagnosticsEnabled)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_SCAN host={group.HostElementId} ordered={ordered.Count} evaluated={evaluated} " +
				$"branchAndBoundStops={branchAndBoundStops} {rejections} " +
				$"accepted={accepted} examples=[{string.Join(" | ", rejectionExamples)}]");
		}
		if (best is null)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_RESULT host={group.HostElementId} success=false reason=no-accepted-center");
			return SecondaryGroupPlacementResult.CreateFailure(group);
		}

		// A non-null best guarantees acceptedCandidates is non-empty here.
		return FinishFromRankedAccepted(
			group,
			model,
			layout,
			spatialIndex,
			detector,
			profile,
			hostDistanceShapes,
			safeEdges,
			acceptedCandidates,
			settings,
			limits,
			search.LeaderVisualFrame,
			diagnosticsEnabled,
			null,
			evaluationCache);
	}

	/// <summary>
	/// Streamed mode. The area stream calls EvaluateArea per legal area, and each area's candidates
	/// are generated, sorted and evaluated on the spot. The Prune closure reads the current
	/// incumbent, so every area and candidate check uses the tightest bound found so far.
	/// </summary>
	private static SecondaryGroupPlacementResult SolveStreamed(
		SecondaryLegalAreaSearchResult search,
		SpatialIndex spatialIndex,
		GlobalPlacementSettings settings,
		PlacementCropBoundary cropBoundary,
		IReadOnlyList<SafeEdge> safeEdges,
		SecondaryLeaderLimits limits)
	{
		var model = search.Model;
		var layout = model.Layout;
		var group = layout.SourceGroup;
		var anchorGeometry = group.Candidates[0].Geometry;
		// Both the factory and the stream are required; a missing one is an invalid search state
		// and throws.
		var factory = search.CandidateFactory
			?? throw new InvalidOperationException(
				"Streamed secondary search has no candidate factory.");
		var stream = search.AreaStream
			?? throw new InvalidOperationException(
				"Streamed secondary search has no area stream.");
		var diagnosticsEnabled = SecondaryPlacementDiagnosticsLogger.Enabled;
		if (safeEdges.Count == 0)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_RESULT host={group.HostElementId} success=false " +
				"reason=no-safe-edges");
			return SecondaryGroupPlacementResult.CreateFailure(group);
		}

		var detector = new CollisionDetector(spatialIndex, settings, cropBoundary);
		var profile = EntryCollisionRules.BuildStrictProfile(settings);
		var hostDistanceShapes =
			SecondaryCandidateValidator.PrepareHostDistanceShapes(anchorGeometry);
		var evaluationCache = new CandidateEvaluationCache();
		// Timing metrics are allocated only when performance diagnostics are enabled. A null value
		// disables every Stopwatch read along the evaluation path.
		var evaluationMetrics = AutoTagPerformanceDiagnosticsLogger.Enabled
			? new SolverEvaluationMetrics()
			: null;
		BestAccepted? best = null;
		var acceptedCandidates = new List<BestAccepted>();
		var stableOrder = 0;
		var generatedAreas = 0;
		var generatedCandidates = 0;
		var evaluated = 0;
		var rejections = new CandidateRejections();
		var accepted = 0;
		var candidateBoundSkips = 0;
		var areaBoundSkips = 0;
		var rejectionExamples = new List<string>(capacity: 8);

		// Captures best by reference. A candidate accepted inside EvaluateArea immediately
		// tightens pruning for the stream, for the factory and for the remaining candidates of the
		// current batch.
		bool Prune(double lowerBound) =>
			CannotBeat(lowerBound, LeaderLengthToBeat(best, limits));
		// Callback invoked by the stream for each legal area. It counts the area, skips it whole
		// when its route lower bound cannot beat the incumbent, and otherwise generates, sorts and
		// evaluates the area's candidates.
		bool EvaluateArea(SecondaryLegalArea area)
		{
			var currentArea = generatedAreas++;
			// Skipped areas are still counted in generatedAreas, because the counter is advanced
			// before the prune check.
			if (Prune(area.ConservativeRouteLeaderLowerBoundMm))
			{
				areaBoundSkips++;
				return true;
			}

			var generationStarted = evaluationMetrics is null
				? 0L
				: Stopwatch.GetTimestamp();

			IReadOnlyList<SecondaryCandidateCenter> generated;
			using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
					"secondary.solver.candidate-generation"))
			{
				// The factory gets the same Prune predicate and the shared stableOrder counter by
				// reference, so numbering continues across areas instead of restarting at each
				// one.
				generated = factory.Generate(area, Prune, ref stableOrder);
			}

			if (evaluationMetrics is not null)
			{
				evaluationMetrics.CandidateGenerationTicks +=
					Stopwatch.GetTimestamp() - generationStarted;
			}

			generatedCandidates += generated.Count;
			var sortingStarted = evaluationMetrics is null
				? 0L
				: Stopwatch.GetTimestamp();
			// Same key order as the eager path, so within one area the candidates are tried in
			// ascending lower-bound order.
			SecondaryCandidateCenter[] batch = generated
				.OrderBy(candidate => candidate.ConservativeLeaderLowerBoundMm)
				.ThenBy(candidate => (int)candidate.Side)
				.ThenBy(candidate => candidate.OutwardDistanceMm)
				.ThenBy(candidate => candidate.LegalAreaIndex)
				.ThenBy(candidate => candidate.AreaCandidateOrderIndex)
				.ThenBy(candidate => candidate.StableOrderIndex)
				.ToArray();
			if (evaluationMetrics is not null)
			{
				evaluationMetrics.CandidateOrderingTicks +=
					Stopwatch.GetTimestamp() - sortingStarted;
			}
			if (diagnosticsEnabled)
			{
				SecondaryPlacementDiagnosticsLogger.Write(
					$"CANDIDATE_BATCH host={group.HostElementId} area={area.AreaIndex} " +
					$"side={area.Side} routeBoundMm={area.ConservativeRouteLeaderLowerBoundMm:F1} " +
					$"count={batch.Length}");
			}

			foreach (var candidate in batch)
			{
				// A candidate pruned here is skipped and counted rather than ending the loop, so
				// candidateBoundSkips counts each pruned entry in the batch.
				if (Prune(candidate.ConservativeLeaderLowerBoundMm))
				{
					candidateBoundSkips++;
					continue;
				}

				evaluated++;
				if (!TryEvaluateCandidate(
					model,
					layout,
					spatialIndex,
					detector,
					profile,
					hostDistanceShapes,
					safeEdges,
					candidate,
					search.LeaderVisualFrame,
					settings.SecondaryLeaderMinimumFirstLegMm,
					settings.LeaderAttachmentSides,
					limits.MaxLeaderLengthMm,
					diagnosticsEnabled,
					evaluationMetrics,
					evaluationCache,
					out var evaluated_,
					out var failureKind,
					out var failureReason))
				{
					rejections.Count(failureKind);
					if (diagnosticsEnabled && rejectionExamples.Count < 8)
					{
						rejectionExamples.Add(
							$"center=({candidate.CenterModel.X:F1},{candidate.CenterModel.Y:F1}) " +
							$"side={candidate.Side} reason={failureReason ?? "collision"}");
					}
					continue;
				}

				accepted++;
				acceptedCandidates.Add(evaluated_!);
				if (best is null || IsBetter(evaluated_!, best))
					best = evaluated_;
			}

			// Always returns true; this callback itself never asks the stream to stop.
			return true;
		}

		// The third argument reports whether a finite length to beat exists, which holds once a
		// candidate is accepted or when the maximum leader length is finite.
		var search_stats = stream.Run(EvaluateArea, Prune, () => !double.IsPositiveInfinity(
			LeaderLengthToBeat(best, limits)));
		// Written only when metrics were allocated, so performance logging stays silent for a
		// disabled logger.
		evaluationMetrics?.Write(
			group.HostElementId,
			generatedCandidates,
			evaluated,
			accepted,
			candidateBoundSkips,
			areaBoundSkips,
			rejections,
			evaluationCache.Hits);
		if (diagnosticsEnabled)
		{
			SecondaryPlacementDiagnosticsLogger.Write(
				$"SOLVER_STREAM host={group.HostElementId} regions={search_stats.RegionsVisited} " +
				$"events={search_stats.SweepEvents} slabs={search_stats.Slabs} areas={search_stats.LegalAreas} " +
				$"skippedRegions={search_stats.RegionsSkippedByBound} stoppedRegions={search_stats.StoppedRegions} " +
				$"generatedAreas={generatedAreas} generatedCandidates={generatedCandidates} " +
				$"evaluated={evaluated} {rejections} accepted={accepted} " +
				$"examples=[{string.Join(" | ", rejectionExamples)}]");
		}

		if (best is null)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_RESULT host={group.HostElementId} success=false " +
				$"generatedAreas={generatedAreas} reason=no-accepted-center");
			return SecondaryGroupPlacementResult.CreateFailure(group);
		}

		return FinishFromRankedAccepted(
			group,
			model,
			layout,
			spatialIndex,
			detector,
			profile,
			hostDistanceShapes,
			safeEdges,
			acceptedCandidates,
			settings,
			limits,
			search.LeaderVisualFrame,
			diagnosticsEnabled,
			evaluationMetrics,
			evaluationCache);
	}

	/// <summary>
	/// Memoises evaluation outcomes per exact center point for one solve. A center reached again,
	/// whether through another area or during relocation, reuses the earlier collision and routing
	/// verdict. Hits counts these reuses for the metrics line.
	/// </summary>
	private sealed class CandidateEvaluationCache
	{
		/// <summary>
		/// Keyed by Point2D equality, so only centers equal under that type's equality share an
		/// entry; centers that differ slightly are evaluated separately.
		/// </summary>
		private readonly Dictionary<Point2D, CachedCandidateEvaluation> _entries = new();

		public int Hits { get; private set; }

		public bool TryGet(
			Point2D center,
			out CachedCandidateEvaluation evaluation)
		{
			if (_entries.TryGetValue(center, out evaluation))
			{
				Hits++;
				return true;
			}

			evaluation = default;
			return false;
		}

		public void Store(Point2D center, CachedCandidateEvaluation evaluation) =>
			_entries[center] = evaluation;
	}

	/// <summary>
	/// Snapshot of one evaluation: the anchor route and host distance on acceptance, or the failure
	/// kind and reason on rejection.
	/// </summary>
	private readonly record struct CachedCandidateEvaluation(
		SecondaryCustomLeaderRoute? Route,
		double GroupToHostDistanceMm,
		CandidateFailureKind FailureKind,
		string? FailureReason)
	{
		/// <summary>
		/// Both conditions are required. Rejected entries are stored with a null route and a
		/// non-None kind.
		/// </summary>
		public bool IsAccepted =>
			FailureKind == CandidateFailureKind.None && Route is not null;
	}

	/// <summary>
	/// Accumulates raw Stopwatch timestamp differences per evaluation phase. Write sends them to
	/// the performance logger and converts a subset to milliseconds for the summary line.
	/// </summary>
	private sealed class SolverEvaluationMetrics
	{
		public long CandidateGenerationTicks { get; set; }
		public long CandidateOrderingTicks { get; set; }
		public long CandidateEvaluationTicks { get; set; }
		public long CollisionTicks { get; set; }
		public long RouteTicks { get; set; }
		public long HostDistanceTicks { get; set; }

		public void Write(
			ElementKey hostElementId,
			int generatedCandidates,
			int evaluated,
			int accepted,
			int candidateBoundSkips,
			int areaBoundSkips,
			CandidateRejections rejections,
			int evaluationCacheHits)
		{
			AutoTagPerformanceDiagnosticsLogger.RecordTiming(
				"placement.secondary.solver.candidate-generation",
				CandidateGenerationTicks);
			AutoTagPerformanceDiagnosticsLogger.RecordTiming(
				"placement.secondary.solver.candidate-ordering",
				CandidateOrderingTicks);
			AutoTagPerformanceDiagnosticsLogger.RecordTiming(
				"placement.secondary.solver.candidate-evaluation",
				CandidateEvaluationTicks);
			AutoTagPerformanceDiagnosticsLogger.RecordTiming(
				"placement.secondary.solver.collision",
				CollisionTicks);
			AutoTagPerformanceDiagnosticsLogger.RecordTiming(
				"placement.secondary.solver.route",
				RouteTicks);
			AutoTagPerformanceDiagnosticsLogger.RecordTiming(
				"placement.secondary.solver.host-distance",
				HostDistanceTicks);
			AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
				$"SECONDARY_SOLVER host={hostElementId} " +
				$"generatedCandidates={generatedCandidates} evaluated={evaluated} " +
				$"accepted={accepted} candidateBoundSkips={candidateBoundSkips} " +
				$"areaBoundSkips={areaBoundSkips} {rejections} " +
				$"evaluationCacheHits={evaluationCacheHits} " +
				$"candidateEvalMs={TicksToMilliseconds(CandidateEvaluationTicks):F1} " +
				$"collisionMs={TicksToMilliseconds(CollisionTicks):F1} " +
				$"routeMs={TicksToMilliseconds(RouteTicks):F1} " +
				$"hostDistanceMs={TicksToMilliseconds(HostDistanceTicks):F1}");
		}

		/// <summary>
		/// Converts Stopwatch ticks using the timer frequency. For example, 25,000 ticks at a
		/// frequency of 10,000,000 gives 2.5 ms.
		/// </summary>
		private static double TicksToMilliseconds(long ticks) =>
			ticks * 1000.0 / Stopwatch.Frequency;
	}

	/// <summary>
	/// Evaluates one center in four stages: cache lookup, collision test, routing of the anchor and
	/// owner leaders with a length check, and finally exact group-to-host distance. Each outcome is
	/// stored in the cache when one is given. On success, accepted carries the anchor route and its
	/// length; on failure, failureKind and failureReason say which stage rejected the center.
	/// </summary>
	private static bool TryEvaluateCandidate(
		SecondaryCenterSpaceModel model,
		SecondaryRigidLayout layout,
		SpatialIndex spatialIndex,
		CollisionDetector detector,
		CollisionPaddingProfile profile,
		IReadOnlyList<IReadOnlyList<(Point2D From, Point2D To)>> hostDistanceShapes,
		IReadOnlyList<SafeEdge> safeEdges,
		SecondaryCandidateCenter candidate,
		OverflowVisualFrame? visualFrame,
		double minimumFirstLegMm,
		LeaderAttachmentSides attachmentSides,
		double maxLeaderLengthMm,
		bool diagnosticsEnabled,
		SolverEvaluationMetrics? evaluationMetrics,
		CandidateEvaluationCache? evaluationCache,
		out BestAccepted? accepted,
		out CandidateFailureKind failureKind,
		out string? failureReason)
	{
		// Checks for cancellation before any work, so long scans stay responsive to a cancel
		// request.
		AutoTagLiveProgress.ThrowIfCancelRequested();
		accepted = null;
		// Collision is the default failure kind, covering a collision rejection that yields no
		// reason string.
		failureKind = CandidateFailureKind.Collision;
		failureReason = null;
		var candidateEvaluationStarted = evaluationMetrics is null
			? 0L
			: Stopwatch.GetTimestamp();

		using var candidateTiming = SecondaryPlacementDiagnosticsLogger.BeginTiming(
			"secondary.solver.candidate-evaluation");
		if (diagnosticsEnabled)
		{
			SecondaryPlacementDiagnosticsLogger.Write(
				$"CANDIDATE_EVALUATE host={model.Layout.SourceGroup.HostElementId} " +
				FormatCandidate(candidate));
		}

		// On a hit, the cached verdict is replayed without rerunning collision, routing or
		// distance.
		if (evaluationCache is not null &&
			evaluationCache.TryGet(candidate.CenterModel, out var cached))
		{
			failureKind = cached.FailureKind;
			failureReason = cached.FailureReason;
			if (cached.IsAccepted)
			{
				// Builds the result around the caller's candidate rather than the cached one, so
				// its ordering indices and side are kept while the route and distance are reused.
				accepted = new BestAccepted(
					candidate,
					cached.Route!,
					cached.Route!.TotalLengthMm,
					cached.GroupToHostDistanceMm);
				if (diagnosticsEnabled)
				{
					SecondaryPlacementDiagnosticsLogger.Write(
						$"CANDIDATE_CACHE_HIT host={model.Layout.SourceGroup.HostElementId} " +
						$"center={candidate.CenterModel} result=accepted");
				}
				return true;
			}

			if (diagnosticsEnabled)
			{
				SecondaryPlacementDiagnosticsLogger.Write(
					$"CANDIDATE_CACHE_HIT host={model.Layout.SourceGroup.HostElementId} " +
					$"center={candidate.CenterModel} result=rejected " +
					$"reason={failureReason ?? failureKind.ToString()}");
			}
			return false;
		}

		var collisionStarted = evaluationMetrics is null
			? 0L
			: Stopwatch.GetTimestamp();
		bool collisionFree;
		using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
				"secondary.solver.candidate-collision"))
		{
			// Without diagnostics the reason-free overload is called and failureReason stays null.
			// Every collision rejection is then classed as Collision below, never as
			// OriginalForbidden or CropOutOfBounds.
			collisionFree = diagnosticsEnabled
				? SecondaryCandidateValidator.IsCollisionFree(
					model,
					candidate.CenterModel,
					detector,
					profile,
					out failureReason)
				: SecondaryCandidateValidator.IsCollisionFree(
					model,
					candidate.CenterModel,
					detector,
					profile);
		}
		if (evaluationMetrics is not null)
		{
			evaluationMetrics.CollisionTicks +=
				Stopwatch.GetTimestamp() - collisionStarted;
		}
		if (!collisionFree)
		{
			// Maps the reason text to a kind. An exact "original-forbidden" gives
			// OriginalForbidden, a reason starting with "crop-out-of-bounds" gives
			// CropOutOfBounds, and anything else, including null, gives Collision.
			failureKind = failureReason == "original-forbidden"
				? CandidateFailureKind.OriginalForbidden
				: failureReason?.StartsWith(
					  "crop-out-of-bounds",
					  StringComparison.Ordinal) == true
					? CandidateFailureKind.CropOutOfBounds
					: CandidateFailureKind.Collision;
			evaluationCache?.Store(candidate.CenterModel, new CachedCandidateEvaluation(
				null,
				0,
				failureKind,
				failureReason));
			if (diagnosticsEnabled)
			{
				SecondaryPlacementDiagnosticsLogger.Write(
					$"CANDIDATE_REJECT host={model.Layout.SourceGroup.HostElementId} " +
					$"phase=collision reason={failureReason ?? "collision"}");
			}
			if (evaluationMetrics is not null)
			{
				evaluationMetrics.CandidateEvaluationTicks +=
					Stopwatch.GetTimestamp() - candidateEvaluationStarted;
			}
			return false;
		}

		var routeStarted = evaluationMetrics is null
			? 0L
			: Stopwatch.GetTimestamp();
		SecondaryCustomLeaderRoute? ownerRoute;
		bool anchorRouted;
		SecondaryCustomLeaderRoute? anchorRoute;
		using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
				"secondary.solver.candidate-route"))
		{
			// First routes a leader for the layout as a whole, treating the center as the anchor.
			anchorRouted = LeaderRouter.TryRouteWithoutIntersections(
				layout,
				candidate.CenterModel,
				safeEdges,
				spatialIndex,
				out anchorRoute,
				minimumFirstLegMm,
				visualFrame,
				attachmentSides);
			// The owner route, meaning the first member that can carry the leader, is resolved
			// only when the anchor route succeeded. Otherwise it stays null and the candidate
			// fails as a route failure.
			ownerRoute = anchorRouted
				? TryResolveLeaderOwnerRoute(
					layout,
					candidate.CenterModel,
					hostDistanceShapes,
					safeEdges,
					minimumFirstLegMm,
					visualFrame,
					attachmentSides,
					out _)
				: null;
		}
		if (evaluationMetrics is not null)
		{
			evaluationMetrics.RouteTicks +=
				Stopwatch.GetTimestamp() - routeStarted;
		}

		// Both routes must fit within the maximum length. For example, with a 300 mm limit, an
		// anchor route of 280 mm paired with an owner route of 310 mm is rejected as
		// LeaderTooLong.
		var leaderTooLong = ownerRoute is not null &&
			(anchorRoute!.TotalLengthMm > maxLeaderLengthMm ||
			 ownerRoute.TotalLengthMm > maxLeaderLengthMm);
		if (!anchorRouted || ownerRoute is null || leaderTooLong)
		{
			failureKind = leaderTooLong
				? CandidateFailureKind.LeaderTooLong
				: CandidateFailureKind.Route;
			// Picks the reason by failing stage: the length limit, then a missing owner route,
			// then a failed anchor route.
			failureReason = leaderTooLong
				? "leader-longer-than-limit"
				: anchorRouted
					? "no-member-can-carry-the-leader"
					: "leader-route-failed";
			evaluationCache?.Store(candidate.CenterModel, new CachedCandidateEvaluation(
				null,
				0,
				failureKind,
				failureReason));
			if (diagnosticsEnabled)
			{
				SecondaryPlacementDiagnosticsLogger.Write(
					$"CANDIDATE_REJECT host={model.Layout.SourceGroup.HostElementId} " +
					$"phase=route reason={failureReason}");
			}
			if (evaluationMetrics is not null)
			{
				evaluationMetrics.CandidateEvaluationTicks +=
					Stopwatch.GetTimestamp() - candidateEvaluationStarted;
			}
			return false;
		}

		if (diagnosticsEnabled)
		{
			SecondaryPlacementDiagnosticsLogger.Write(
				$"CANDIDATE_ROUTE host={model.Layout.SourceGroup.HostElementId} " +
				FormatRoute(anchorRoute!));
		}

		// Host distance is a final ranking key; it is exact, but it must not run
		// against every unrouted finite candidate center.
		var hostDistanceStarted = evaluationMetrics is null
			? 0L
			: Stopwatch.GetTimestamp();
		double groupToHostDistanceMm;
		using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
				"secondary.solver.candidate-host-distance"))
		{
			groupToHostDistanceMm = SecondaryCandidateValidator.ExactGroupToHostDistanceMm(
				layout,
				candidate.CenterModel,
				hostDistanceShapes);
		}
		if (evaluationMetrics is not null)
		{
			evaluationMetrics.HostDistanceTicks +=
				Stopwatch.GetTimestamp() - hostDistanceStarted;
		}

		// The accepted result carries the anchor route and has no owner index.
		// ResolveOwnerBaseline replaces both with the owner's route before anything is placed.
		accepted = new BestAccepted(
			candidate,
			anchorRoute!,
			anchorRoute!.TotalLengthMm,
			groupToHostDistanceMm);
		failureKind = CandidateFailureKind.None;
		evaluationCache?.Store(candidate.CenterModel, new CachedCandidateEvaluation(
			anchorRoute,
			groupToHostDistanceMm,
			CandidateFailureKind.None,
			null));
		if (evaluationMetrics is not null)
		{
			evaluationMetrics.CandidateEvaluationTicks +=
				Stopwatch.GetTimestamp() - candidateEvaluationStarted;
		}
		return true;
	}

	/// <summary>
	/// Deferred mode. Legal areas are sorted by their route lower bound, and an area's candidates
	/// are generated only when that bound is lower than the best pending candidate. The pending set
	/// therefore acts as a priority queue merging unexpanded areas with generated centers, and the
	/// loop ends once neither source can beat the incumbent.
	/// </summary>
	private static SecondaryGroupPlacementResult SolveDeferred(
		SecondaryLegalAreaSearchResult search,
		SpatialIndex spatialIndex,
		GlobalPlacementSettings settings,
		PlacementCropBoundary cropBoundary,
		IReadOnlyList<SafeEdge> safeEdges,
		SecondaryLeaderLimits limits)
	{
		var model = search.Model;
		var layout = model.Layout;
		var group = layout.SourceGroup;
		var anchorGeometry = group.Candidates[0].Geometry;
		var factory = search.CandidateFactory
			?? throw new InvalidOperationException(
				"Deferred secondary search has no candidate factory.");
		var diagnosticsEnabled = SecondaryPlacementDiagnosticsLogger.Enabled;
		// WriteLazy defers building this configuration line, so the string is formatted only if
		// the logger actually writes it.
		SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
			$"SOLVER_CONFIG host={group.HostElementId} " +
			$"minimumFirstLegMm={settings.SecondaryLeaderMinimumFirstLegMm:F1} " +
			$"modelGeometryPaddingMm={settings.ModelGeometryPaddingMm:F1} " +
			$"overflowClearanceMm={settings.OverflowTagClearanceMm:F1} " +
			$"sameHostPaddingMm={settings.IntraTagPaddingMm:F1} " +
			$"foreignTagPaddingMm={settings.InterTagPaddingMm:F1} " +
			$"legalAreas={search.LegalAreas.Count} safeEdges={safeEdges.Count}");
		if (search.LegalAreas.Count == 0 || safeEdges.Count == 0)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_RESULT host={group.HostElementId} success=false " +
				$"legalAreas={search.LegalAreas.Count} safeEdges={safeEdges.Count} " +
				"reason=missing-search-input");
			return SecondaryGroupPlacementResult.CreateFailure(group);
		}

		var detector = new CollisionDetector(spatialIndex, settings, cropBoundary);
		var profile = EntryCollisionRules.BuildStrictProfile(settings);
		var hostDistanceShapes = SecondaryCandidateValidator.PrepareHostDistanceShapes(anchorGeometry);
		var evaluationCache = new CandidateEvaluationCache();
		SecondaryLegalArea[] orderedAreas;
		using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
			"secondary.solver.order-areas"))
		{
			// Area order mirrors the candidate order's leading keys, so the next unexpanded area
			// always has the smallest remaining area bound.
			orderedAreas = search.LegalAreas
				.OrderBy(area => area.ConservativeRouteLeaderLowerBoundMm)
				.ThenBy(area => (int)area.Side)
				.ThenBy(area => area.OutwardDistanceLoMm)
				.ThenBy(area => area.AreaIndex)
				.ToArray();
		}

		// Ordered by CompareCandidates. SortedSet ignores an Add whose item compares equal to one
		// already present, so the final StableOrderIndex key is what keeps otherwise identical
		// candidates apart.
		var pending = new SortedSet<SecondaryCandidateCenter>(
			Comparer<SecondaryCandidateCenter>.Create(CompareCandidates));
		int nextArea = 0;
		int stableOrder = 0, generatedAreas = 0, generatedCandidates = 0, evaluated = 0,
			branchAndBoundStops = 0;
		var rejections = new CandidateRejections();
		int accepted = 0;
		var rejectionExamples = new List<string>(capacity: 8);
		BestAccepted? best = null;
		var acceptedCandidates = new List<BestAccepted>();

		// Runs while there are areas left to expand or candidates left to evaluate.
		while (nextArea < orderedAreas.Length || pending.Count > 0)
		{
			var nextAreaBound = nextArea < orderedAreas.Length
				? orderedAreas[nextArea].ConservativeRouteLeaderLowerBoundMm
				: double.PositiveInfinity;
			var nextPendingBound = pending.Count > 0
				? pending.Min!.ConservativeLeaderLowerBoundMm
				: double.PositiveInfinity;

			// Ends the search only when both the next area and the cheapest pending candidate are
			// pruned. Every later area and pending entry has a greater-or-equal bound.
			if (CannotBeat(nextAreaBound, LeaderLengthToBeat(best, limits)) &&
				CannotBeat(nextPendingBound, LeaderLengthToBeat(best, limits)))
			{
				branchAndBoundStops++;
				break; // remaining work is at least the incumbent in value
			}

			// Expands an area only when its bound is strictly lower than the pending minimum by
			// more than the tolerance. For example, an area bound of 100 mm against a pending
			// candidate at 100 mm evaluates the candidate first.
			if (nextArea < orderedAreas.Length &&
				(pending.Count == 0 || nextAreaBound < nextPendingBound - LeaderBoundToleranceMm))
			{
				var area = orderedAreas[nextArea++];
				generatedAreas++;
				IReadOnlyList<SecondaryCandidateCenter> generated;
				using (SecondaryPlacementDiagnosticsLogger.BeginTiming(
					"secondary.solver.candidate-generation"))
				{
					// The pruning lambda reads best at each call, so candidates generated late in
					// an area see improvements made earlier.
					generated = factory.Generate(
						area,
						bound => CannotBeat(bound, LeaderLengthToBeat(best, limits)),
						ref stableOrder);
				}
				generatedCandidates += generated.Count;
				if (diagnosticsEnabled)
				{
					SecondaryPlacementDiagnosticsLogger.Write(
						$"CANDIDATE_BATCH host={group.HostElementId} area={area.AreaIndex} " +
						$"side={area.Side} routeBoundMm={area.ConservativeRouteLeaderLowerBoundMm:F1} " +
						$"count={generated.Count}");
					foreach (var candidate in generated)
					{
						SecondaryPlacementDiagnosticsLogger.Write(
							$"CANDIDATE_GENERATED host={group.HostElementId} " +
							FormatCandidate(candidate));
					}
				}
				// Each generated candidate is queued even if its bound is high; it is pruned when
				// it reaches the front.
				foreach (var candidate in generated) pending.Add(candidate);
				continue;
			}

			if (pending.Count == 0) break;

			// Takes and removes the smallest pending candidate, the cheapest one by
			// CompareCandidates.
			var next = pending.Min!;
			pending.Remove(next);
			// A pruned pending candidate is dropped and the loop continues; the top-of-loop check
			// then decides whether any work is left.
			if (CannotBeat(next.ConservativeLeaderLowerBoundMm, LeaderLengthToBeat(best, limits)))
			{
				branchAndBoundStops++;
				continue;
			}

			evaluated++;
			if (!TryEvaluateCandidate(
				model,
				layout,
				spatialIndex,
				detector,
				profile,
				hostDistanceShapes,
				safeEdges,
				next,
				search.LeaderVisualFrame,
				settings.SecondaryLeaderMinimumFirstLegMm,
				settings.LeaderAttachmentSides,
				limits.MaxLeaderLengthMm,
				diagnosticsEnabled,
				null,
				evaluationCache,
				out var evaluated_,
				out var failureKind,
				out var failureReason))
			{
				rejections.Count(failureKind);
				if (diagnosticsEnabled && rejectionExamples.Count < 8)
					rejectionExamples.Add(
						$"center=({next.CenterModel.X:F1},{next.CenterModel.Y:F1}) " +
						$"side={next.Side} reason={failureReason ?? "collision"}");
				continue;
			}

			accepted++;
			acceptedCandidates.Add(evaluated_!);
			if (best is null || IsBetter(evaluated_!, best))
				best = evaluated_;
		}

		if (diagnosticsEnabled)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_SCAN host={group.HostElementId} orderedAreas={orderedAreas.Length} " +
				$"generatedAreas={generatedAreas} generatedCandidates={generatedCandidates} " +
				$"pendingCandidates={pending.Count} " +
				$"evaluated={evaluated} branchAndBoundStops={branchAndBoundStops} {rejections} " +
				$"accepted={accepted} examples=[{string.Join(" | ", rejectionExamples)}]");
		}
		if (best is null)
		{
			SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
				$"SOLVER_RESULT host={group.HostElementId} success=false " +
				$"generatedCandidates={generatedCandidates} reason=no-accepted-center");
			return SecondaryGroupPlacementResult.CreateFailure(group);
		}

		// Diagnostic probe only. It logs alternative centers near the winner and does not change
		// the result.
		if (diagnosticsEnabled)
		{
			LogPerpendicularShiftProbe(
				model,
				layout,
				spatialIndex,
				detector,
				profile,
				safeEdges,
				search.LeaderVisualFrame,
				settings.SecondaryLeaderMinimumFirstLegMm,
				settings.LeaderAttachmentSides,
				best);
		}

		return FinishFromRankedAccepted(
			group,
			model,
			layout,
			spatialIndex,
			detector,
			profile,
			hostDistanceShapes,
			safeEdges,
			acceptedCandidates,
			settings,
			limits,
			search.LeaderVisualFrame,
			diagnosticsEnabled,
			null,
			evaluationCache);
	}

	/// <summary>
	/// Ranks all accepted candidates with IsBetter and refines the top one into the final
	/// placement. The loop body returns on its first pass, so only the highest-ranked entry is
	/// refined, and the failure result is reached only for an empty list.
	/// </summary>
	private static SecondaryGroupPlacementResult FinishFromRankedAccepted(
		SecondaryCandidateGroup group,
		SecondaryCenterSpaceModel model,
		SecondaryRigidLayout layout,
		SpatialIndex spatialIndex,
		CollisionDetector detector,
		CollisionPaddingProfile profile,
		IReadOnlyList<IReadOnlyList<(Point2D From, Point2D To)>> hostDistanceShapes,
		IReadOnlyList<SafeEdge> safeEdges,
		List<BestAccepted> acceptedCandidates,
		GlobalPlacementSettings settings,
		SecondaryLeaderLimits limits,
		OverflowVisualFrame? visualFrame,
		bool diagnosticsEnabled,
		SolverEvaluationMetrics? evaluationMetrics,
		CandidateEvaluationCache? evaluationCache)
	{
		// IsBetter is turned into a three-way comparison. Pairs that neither beats compare as
		// equal, and List.Sort does not keep their input order.
		acceptedCandidates.Sort((left, right) =>
			IsBetter(left, right)
				? -1
				: IsBetter(right, left)
					? 1
					: 0);

		foreach (var ranked in acceptedCandidates)
		{
			// Re-picks the leader owner and tries tag-clear relocation; the returned entry may sit
			// at a different center than the ranked one.
			var polished = ApplyTagClearLeaderAvoidance(
				model,
				layout,
				spatialIndex,
				detector,
				profile,
				hostDistanceShapes,
				safeEdges,
				ranked,
				settings.SecondaryLeaderMinimumFirstLegMm,
				settings.OverflowTagClearanceMm,
				settings.LeaderAttachmentSides,
				limits,
				visualFrame,
				diagnosticsEnabled,
				evaluationMetrics,
				evaluationCache);
			return BuildSuccess(group, layout, polished, spatialIndex);
		}

		return SecondaryGroupPlacementResult.CreateFailure(group);
	}

	/// <summary>
	/// Turns the refined winner into a success result. OwnerMemberIndex must already be a valid
	/// member index, which ResolveOwnerBaseline sets before this is reached.
	/// </summary>
	private static SecondaryGroupPlacementResult BuildSuccess(
		SecondaryCandidateGroup group,
		SecondaryRigidLayout layout,
		BestAccepted best,
		SpatialIndex spatialIndex)
	{
		var drawnRoute = best.Route;
		var ownerMemberIndex = best.OwnerMemberIndex;
		var owner = new SecondaryLeaderOwner(
			layout.Members[ownerMemberIndex].Candidate.CandidateId,
			layout.SourceGroup.CandidateIds);
		var members = BuildPlacedMembers(
			layout,
			best.Candidate.CenterModel,
			best.Candidate.Side,
			ownerMemberIndex,
			drawnRoute);
		// Collects whatever the drawn owner route still crosses in the spatial index, so the
		// result reports remaining intersections.
		var intersections = LeaderRouter.CollectRouteIntersections(drawnRoute, spatialIndex);

		return SecondaryGroupPlacementResult.CreateSuccess(
			group,
			members,
			drawnRoute,
			owner,
			intersections);
	}

	/// <summary>
	/// Tries members in the order MembersByHostDistance yields them and returns the first route
	/// LeaderRouter builds from a member. ownerMemberIndex stays -1 and the result is null when no
	/// member routes.
	/// </summary>
	private static SecondaryCustomLeaderRoute? TryResolveLeaderOwnerRoute(
		SecondaryRigidLayout layout,
		Point2D groupCenter,
		IReadOnlyList<IReadOnlyList<(Point2D From, Point2D To)>> hostDistanceShapes,
		IReadOnlyList<SafeEdge> safeEdges,
		double minimumFirstLegMm,
		OverflowVisualFrame? visualFrame,
		LeaderAttachmentSides attachmentSides,
		out int ownerMemberIndex)
	{
		ownerMemberIndex = -1;
		foreach (var memberIndex in SecondaryCandidateValidator.MembersByHostDistance(
			layout,
			groupCenter,
			hostDistanceShapes))
		{
			var route = LeaderRouter.TryRouteFromMember(
				layout,
				groupCenter,
				memberIndex,
				safeEdges,
				minimumFirstLegMm,
				visualFrame,
				attachmentSides);
			if (route is not null)
			{
				ownerMemberIndex = memberIndex;
				return route;
			}
		}

		return null;
	}

	/// <summary>
	/// One-line candidate description used by the evaluation and generation diagnostics.
	/// </summary>
	private static string FormatCandidate(SecondaryCandidateCenter candidate) =>
		$"side={candidate.Side} kind={candidate.Kind} area={candidate.LegalAreaIndex} " +
		$"centerModel={candidate.CenterModel} centerHost={candidate.CenterHostFrame} " +
		$"outwardMm={candidate.OutwardDistanceMm:F1} " +
		$"lowerBoundMm={candidate.ConservativeLeaderLowerBoundMm:F1}";

	/// <summary>
	/// Describes a route for logs. A straight route gives its direct length; an elbow route gives
	/// both leg lengths, the dot product of the legs and the turn angle.
	/// </summary>
	private static string FormatRoute(SecondaryCustomLeaderRoute route)
	{
		if (route.ElbowPoint is not Point2D elbow)
		{
			var direct = route.EndPoint - route.StartPoint;
			return $"route=straight exit={route.ExitSide} start={route.StartPoint} " +
				$"end={route.EndPoint} lengthMm={direct.Length:F1}";
		}

		var firstLeg = elbow - route.StartPoint;
		var secondLeg = route.EndPoint - elbow;
		var turnDot = firstLeg.X * secondLeg.X + firstLeg.Y * secondLeg.Y;
		// The angle comes from the clamped cosine of the legs, with clamping guarding against
		// rounding just past ±1. For example, legs (10,0) and (0,5) give a dot of 0 and 90
		// degrees. A leg shorter than the tolerance yields NaN.
		var angle = firstLeg.Length <= LeaderBoundToleranceMm ||
			secondLeg.Length <= LeaderBoundToleranceMm
			? double.NaN
			: System.Math.Acos(FrameworkCompatibility.Clamp(
				turnDot / (firstLeg.Length * secondLeg.Length),
				-1,
				1)) * 180.0 / System.Math.PI;
		return $"route=elbow exit={route.ExitSide} start={route.StartPoint} " +
			$"elbow={elbow} end={route.EndPoint} " +
			$"firstLegMm={firstLeg.Length:F1} secondLegMm={secondLeg.Length:F1} " +
			$"totalMm={route.TotalLengthMm:F1} turnDot={turnDot:F3} " +
			$"angleDeg={angle:F3}";
	}

	/// <summary>
	/// Diagnostic sweep for an elbow route. It slides the group center along the first leg's
	/// direction by the second leg's projection onto it, minus a set of retreats. Each position is
	/// tested for collision and routing, and the blocking forbidden polygons and spatial entries
	/// are logged.
	/// </summary>
	private static void LogPerpendicularShiftProbe(
		SecondaryCenterSpaceModel model,
		SecondaryRigidLayout layout,
		SpatialIndex spatialIndex,
		CollisionDetector detector,
		CollisionPaddingProfile profile,
		IReadOnlyList<SafeEdge> safeEdges,
		OverflowVisualFrame? visualFrame,
		double minimumFirstLegMm,
		LeaderAttachmentSides attachmentSides,
		BestAccepted best)
	{
		// Only elbow routes are probed.
		if (best.Route.ElbowPoint is not Point2D elbow) return;

		var firstLeg = elbow - best.Route.StartPoint;
		var secondLeg = best.Route.EndPoint - elbow;
		if (firstLeg.Length <= LeaderBoundToleranceMm) return;
		var firstLegDirection = firstLeg.Normalize();
		// The second leg's length along the first leg's direction. A value at or below zero means
		// the second leg does not continue forward, so no shift is probed.
		var alongStart = firstLegDirection.DotProduct(secondLeg);
		if (alongStart <= 0.000000001) return;
		// Retreat steps in millimetres. The zero step probes the full shift.
		var probeRetreatMm = new[] { 0.0, 1.0, 2.0, 4.0, 8.0, 16.0, 32.0, 64.0 };

		foreach (var retreat in probeRetreatMm)
		{
			// For example, an alongStart of 20 mm with an 8 mm retreat moves the center 12 mm
			// along the first leg. Retreats larger than alongStart move it backwards.
			var proposedCenter = best.Candidate.CenterModel +
				firstLegDirection * (alongStart - retreat);
			var collisionFree = SecondaryCandidateValidator.IsCollisionFree(
				model,
				proposedCenter,
				detector,
				profile,
				out var collisionFailure);

			var routeFound = false;
			SecondaryCustomLeaderRoute? route = null;
			if (collisionFree)
			{
				routeFound = LeaderRouter.TryRouteWithoutIntersections(
					layout,
					proposedCenter,
					safeEdges,
					spatialIndex,
					out route,
					minimumFirstLegMm,
					visualFrame,
					attachmentSides);
			}
			// Finds the original forbidden polygons containing the proposed center, then matches
			// their element ids against spatial-index entries to name what blocks the position.
			var blockingNativeEntries = model.OriginalForbiddenPolygons
				.Where(polygon => PolygonUnion2D.ContainsPoint(
					[polygon.Polygon],
					proposedCenter))
				.ToArray();
			var blockingSources = string.Join(",", blockingNativeEntries
				.Select(polygon =>
					$"{polygon.SourceKey}:{polygon.SourceKind}")
				.Distinct(StringComparer.Ordinal));
			var blockedElementIds = new HashSet<ElementKey>(
				blockingNativeEntries.Select(polygon => polygon.SourceElementId));
			var blockingEntries = string.Join(" | ", spatialIndex.GetUniqueEntries()
				.Where(entry => blockedElementIds.Contains(entry.ElementId))
				.Select(FormatSpatialEntry)
				.Distinct(StringComparer.Ordinal));
			var routeText = route is null ? "route=<none>" : FormatRoute(route);
			SecondaryPlacementDiagnosticsLogger.Write(
				$"PERPENDICULAR_SHIFT_SWEEP host={model.Layout.SourceGroup.HostElementId} " +
				$"baseCenter={best.Candidate.CenterModel} " +
				$"retreatMm={retreat:F1} proposedCenter={proposedCenter} " +
				$"collisionFree={collisionFree} failure={collisionFailure ?? "<none>"} " +
				$"blockedSources=[{blockingSources}] blockedEntries=[{blockingEntries}] " +
				$"routeFound={routeFound} {routeText}");
		}
	}

	/// <summary>
	/// Describes a spatial entry using its richest stored shape: an oriented box, then a non-empty
	/// convex polygon, then only the bounding box.
	/// </summary>
	private static string FormatSpatialEntry(SpatialEntry entry)
	{
		if (entry.OrientedBox is OBB box)
		{
			return $"id={entry.ElementId} kind={entry.Kind} representation=obb " +
				$"bbox={entry.BoundingBox} center={box.Center} " +
				$"axisX={box.AxisX} axisY={box.AxisY} " +
				$"extents=({box.ExtentX:F1},{box.ExtentY:F1})";
		}

		if (entry.ConvexPolygon is { Length: > 0 } polygon)
		{
			return $"id={entry.ElementId} kind={entry.Kind} " +
				$"representation=convex-polygon vertices={polygon.Length} " +
				$"bbox={entry.BoundingBox}";
		}

		return $"id={entry.ElementId} kind={entry.Kind} representation=aabb " +
			$"bbox={entry.BoundingBox}";
	}

	/// <summary>
	/// Re-resolves the member that carries the leader for an already accepted
	/// center and publishes that member's route as the drawn route.
	/// </summary>
	private static BestAccepted ResolveOwnerBaseline(
		BestAccepted accepted,
		SecondaryRigidLayout layout,
		IReadOnlyList<IReadOnlyList<(Point2D From, Point2D To)>> hostDistanceShapes,
		IReadOnlyList<SafeEdge> safeEdges,
		double minimumFirstLegMm,
		OverflowVisualFrame? visualFrame,
		LeaderAttachmentSides attachmentSides)
	{
		// Relies on an owner route existing for this center, which TryEvaluateCandidate checked
		// before accepting it; the null-forgiving access would throw otherwise. The returned copy
		// replaces the route, the length and the owner index.
		var route = TryResolveLeaderOwnerRoute(
			layout,
			accepted.Candidate.CenterModel,
			hostDistanceShapes,
			safeEdges,
			minimumFirstLegMm,
			visualFrame,
			attachmentSides,
			out var ownerMemberIndex);

		return accepted with
		{
			Route = route!,
			LeaderLengthMm = route!.TotalLengthMm,
			OwnerMemberIndex = ownerMemberIndex
		};
	}

	/// <summary>
	/// Refines a ranked winner so its leader keeps clear of fixed tags. It first swaps in the
	/// owner's route, then asks the clearance router for a clearing route plus alternative centers.
	/// It explores those centers best-bound-first under a deadline and keeps the best acceptable
	/// clear route. It falls back to the owner baseline when no route within the length limit is
	/// found.
	/// </summary>
	private static BestAccepted ApplyTagClearLeaderAvoidance(
		SecondaryCenterSpaceModel model,
		SecondaryRigidLayout layout,
		SpatialIndex spatialIndex,
		CollisionDetector detector,
		CollisionPaddingProfile profile,
		IReadOnlyList<IReadOnlyList<(Point2D From, Point2D To)>> hostDistanceShapes,
		IReadOnlyList<SafeEdge> safeEdges,
		BestAccepted baseline,
		double minimumFirstLegMm,
		double leaderTagClearanceMm,
		LeaderAttachmentSides attachmentSides,
		SecondaryLeaderLimits limits,
		OverflowVisualFrame? visualFrame,
		bool diagnosticsEnabled,
		SolverEvaluationMetrics? evaluationMetrics,
		CandidateEvaluationCache? evaluationCache)
	{
		baseline = ResolveOwnerBaseline(
			baseline,
			layout,
			hostDistanceShapes,
			safeEdges,
			minimumFirstLegMm,
			visualFrame,
			attachmentSides);
		var fixedTagCount = spatialIndex.GetTagCount();
		// With no fixed tags there is nothing to clear, so the owner baseline is final.
		if (fixedTagCount == 0) return baseline;

		// Exit offsets of every member's attachment points, used to bound leader length from any
		// center without routing.
		var memberExitOffsets = MemberExitOffsets(layout, visualFrame, attachmentSides);
		using var searchTiming = SecondaryPlacementDiagnosticsLogger.BeginTiming(
			"secondary.solver.tag-clear-search");
		using var performanceTiming = AutoTagPerformanceDiagnosticsLogger.BeginTiming(
			"placement.secondary.solver.tag-clear-search");
		// The length cap and deadline are shared by every clearance call and by the relocation
		// loop, so the whole refinement stays within one time budget.
		var searchBounds = new TagClearanceSearchBounds(
			limits.MaxLeaderLengthMm,
			SecondarySearchDeadline.StartingNow(limits.TagClearSearchTimeLimitMs));
		var rootClearance = SecondaryLeaderTagClearanceRouter.FindForNativeTag(
			SecondaryLeaderExitSubjectAdapters.ToExitSubject(
				layout.Members[baseline.OwnerMemberIndex]),
			baseline.Candidate.CenterModel,
			safeEdges,
			spatialIndex,
			baseline.Route,
			minimumFirstLegMm,
			visualFrame,
			attachmentSides,
			leaderTagClearanceMm,
			searchBounds);
		// Apply returns null when the clearing route is missing or over the limit, leaving
		// bestClear null until a relocated center succeeds.
		var bestClear = Apply(baseline, rootClearance.Route);
		var timedOut = rootClearance.TimedOut;
		var pending = new List<Point2D>(rootClearance.RelocationCenters);
		// The baseline center is marked visited so the router's relocation proposals cannot send
		// the search back to it.
		var visited = new List<Point2D> { baseline.Candidate.CenterModel };
		var relocationOrdinal = 0;

		while (!timedOut && pending.Count > 0)
		{
			AutoTagLiveProgress.ThrowIfCancelRequested();
			if (searchBounds.Deadline.IsExpired)
			{
				timedOut = true;
				break;
			}

			// Chooses the pending center with the lowest leader lower bound, closest to the
			// baseline center on ties. Taking the minimum each time is what makes the break below
			// valid.
			var nextIndex = FindBestRelocationIndex(
				pending,
				baseline.Candidate.CenterModel,
				memberExitOffsets,
				safeEdges,
				searchBounds.Deadline);
			// A -1 result means the deadline expired during the scan, so it is treated as a
			// timeout.
			if (nextIndex < 0)
			{
				timedOut = true;
				break;
			}

			var center = pending[nextIndex];
			pending.RemoveAt(nextIndex);
			// Centers within 0.01 mm of one already visited are treated as duplicates and skipped.
			if (ContainsPointWithinTolerance(visited, center)) continue;
			visited.Add(center);
			// Centers outside the legal center envelope are marked visited but never evaluated.
			if (!IsWithinLegalCenterEnvelope(model, center)) continue;

			// center-to-exit distance is already the exact leader-length lower
			// bound. Do not construct a candidate or route an alternative center
			// that cannot beat the resource cap or incumbent.
			if (CannotBeat(
				LeaderLengthLowerBoundMm(memberExitOffsets, center, safeEdges),
				LeaderLengthToBeat(bestClear, limits)))
			{
				break;
			}

			// Each relocation gets a fresh ordinal, so its ordering indices rank it after its
			// origin and after earlier relocations on ties.
			var candidate = BuildRelocationCandidate(
				model,
				baseline.Candidate,
				center,
				relocationOrdinal++);
			// Uses the same cache as the main search, so a relocation center that was already
			// evaluated reuses its verdict.
			if (!TryEvaluateCandidate(
				model,
				layout,
				spatialIndex,
				detector,
				profile,
				hostDistanceShapes,
				safeEdges,
				candidate,
				visualFrame,
				minimumFirstLegMm,
				attachmentSides,
				limits.MaxLeaderLengthMm,
				diagnosticsEnabled,
				evaluationMetrics,
				evaluationCache,
				out var evaluatedCenter,
				out _,
				out _))
			{
				continue;
			}

			// Swaps the anchor route for the owner's route, as was done for the baseline, before
			// clearance is checked.
			evaluatedCenter = ResolveOwnerBaseline(
				evaluatedCenter!,
				layout,
				hostDistanceShapes,
				safeEdges,
				minimumFirstLegMm,
				visualFrame,
				attachmentSides);
			SecondaryLeaderTagClearanceResult localClearance;
			// Only a route that still meets a fixed tag within the clearance pays for another
			// clearance search; the router's timeout is merged into timedOut.
			if (HasFixedTagIntersection(
				evaluatedCenter.Route,
				spatialIndex,
				leaderTagClearanceMm))
			{
				localClearance = SecondaryLeaderTagClearanceRouter.FindForNativeTag(
					SecondaryLeaderExitSubjectAdapters.ToExitSubject(
						layout.Members[evaluatedCenter.OwnerMemberIndex]),
					center,
					safeEdges,
					spatialIndex,
					evaluatedCenter.Route,
					minimumFirstLegMm,
					visualFrame,
					attachmentSides,
					leaderTagClearanceMm,
					searchBounds);
				timedOut |= localClearance.TimedOut;
			}
			else
			{
				// A route that is already clear is used as it is and proposes no further centers.
				localClearance = new SecondaryLeaderTagClearanceResult(
					evaluatedCenter.Route,
					Array.Empty<Point2D>(),
					false);
			}
			// The clear candidate replaces the best only when IsBetter prefers it, which primarily
			// means a shorter leader.
			var evaluated = Apply(evaluatedCenter, localClearance.Route);
			if (evaluated is not null &&
				(bestClear is null || IsBetter(evaluated, bestClear)))
			{
				bestClear = evaluated;
			}
			if (timedOut || searchBounds.Deadline.IsExpired)
			{
				timedOut = true;
				break;
			}

			foreach (var newCenter in localClearance.RelocationCenters)
			{
				if (searchBounds.Deadline.IsExpired)
				{
					timedOut = true;
					break;
				}

				// A newly revealed center is queued only if its projected bound
				// still costs less than the current safe route.
				if (!CannotBeat(
					LeaderLengthLowerBoundMm(memberExitOffsets, newCenter, safeEdges),
					LeaderLengthToBeat(bestClear, limits)) &&
					!ContainsPointWithinTolerance(visited, newCenter) &&
					!ContainsPointWithinTolerance(pending, newCenter))
				{
					// Queued only when its bound can still beat the current best and it is neither
					// visited nor pending within 0.01 mm.
					pending.Add(newCenter);
				}
			}
		}

		// When no clear route was found, the owner baseline is returned even though its leader may
		// still cross tags.
		var result = bestClear ?? baseline;
		SecondaryPlacementDiagnosticsLogger.WriteLazy(() =>
			$"TAG_CLEAR_SEARCH baselineFallback={bestClear is null} fixedTags={fixedTagCount} " +
			$"visitedCenters={visited.Count} timedOut={timedOut} " +
			$"routeLengthMm={result.LeaderLengthMm:F1}");
		AutoTagPerformanceDiagnosticsLogger.WriteLazy(() =>
			$"SECONDARY_TAG_CLEAR host={layout.SourceGroup.HostElementId} " +
			$"baselineFallback={bestClear is null} visitedCenters={visited.Count} " +
			$"pendingCenters={pending.Count} timedOut={timedOut} " +
			$"routeLengthMm={result.LeaderLengthMm:F1}");
		return result;

		// Discards a missing route or one longer than the maximum; otherwise copies the entry with
		// the new route and its length.
		BestAccepted? Apply(BestAccepted source, SecondaryCustomLeaderRoute? route)
		{
			if (route is null ||
				route.TotalLengthMm > limits.MaxLeaderLengthMm)
			{
				return null;
			}
			return source with
			{
				Route = route,
				LeaderLengthMm = route.TotalLengthMm
			};
		}
	}

	/// <summary>
	/// Cheap envelope query followed by an exact test. The envelope is inflated by the clearance
	/// plus 0.02 mm so that tags just inside the clearance are still returned by the query.
	/// </summary>
	private static bool HasFixedTagIntersection(
		SecondaryCustomLeaderRoute route,
		SpatialIndex spatialIndex,
		double leaderTagClearanceMm)
	{
		var queryArea = LeaderRouter.GetRouteEnvelope(route)
			.Inflate(leaderTagClearanceMm + 0.02);
		foreach (var candidate in spatialIndex.QueryAnnotations(queryArea))
		{
			if (LeaderRouter.RouteIntersectsFixedTag(
				route,
				candidate,
				leaderTagClearanceMm))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Wraps a relocated center as a candidate that inherits the origin's side, legal area and
	/// outward distance.
	/// </summary>
	private static SecondaryCandidateCenter BuildRelocationCandidate(
		SecondaryCenterSpaceModel model,
		SecondaryCandidateCenter origin,
		Point2D centerModel,
		int relocationOrdinal)
	{
		var innerRect = model.HostInnerRectangle;
		// Expresses the center in the host inner rectangle's frame by projecting its offset onto
		// the rectangle's two axes.
		var delta = centerModel - innerRect.Center;
		var centerHostFrame = new Point2D(
			delta.DotProduct(innerRect.AxisX),
			delta.DotProduct(innerRect.AxisY));
		// Offsetting by ordinal + 1 keeps each relocation after its origin. For example, an origin
		// with StableOrderIndex 40 gives relocation ordinals 0, 1, 2 the indices 41, 42, 43.
		var stableOrder = origin.StableOrderIndex + relocationOrdinal + 1;
		var areaCandidateOrder = origin.AreaCandidateOrderIndex + relocationOrdinal + 1;
		return new SecondaryCandidateCenter(
			centerModel,
			centerHostFrame,
			origin.Side,
			origin.LegalAreaIndex,
			stableOrder,
			areaCandidateOrder,
			origin.OutwardDistanceMm,
			0,
			SecondaryCandidateCenterKind.SafeInterior);
	}

	/// <summary>
	/// Projects the center onto the host inner rectangle's axes and checks it against the legal
	/// limits. Along the X axis the limits are MinT and MaxT, across along the Y axis they are MinD
	/// and MaxD. Empty limits reject every center.
	/// </summary>
	private static bool IsWithinLegalCenterEnvelope(
		SecondaryCenterSpaceModel model,
		Point2D center)
	{
		var limits = model.LegalCenterHostLimits;
		if (limits.IsEmpty) return false;
		var innerRect = model.HostInnerRectangle;
		var delta = center - innerRect.Center;
		var along = delta.DotProduct(innerRect.AxisX);
		var perpendicular = delta.DotProduct(innerRect.AxisY);
		// 0.01 mm of slack, so centers produced by the clearance router that land on a limit edge
		// are still accepted.
		const double tolerance = 0.01;
		return along >= limits.MinT - tolerance &&
			along <= limits.MaxT + tolerance &&
			perpendicular >= limits.MinD - tolerance &&
			perpendicular <= limits.MaxD + tolerance;
	}

	/// <summary>
	/// Flattens every member's exit offsets into one array. Which member an offset belongs to is
	/// not recorded, because the bound only needs the nearest one.
	/// </summary>
	private static Vector2D[] MemberExitOffsets(
		SecondaryRigidLayout layout,
		OverflowVisualFrame? visualFrame,
		LeaderAttachmentSides attachmentSides)
	{
		var offsets = new List<Vector2D>();
		foreach (var member in layout.Members)
		{
			foreach (var exit in SecondaryLeaderExitGeometry.ResolveForMember(
				member,
				visualFrame,
				attachmentSides))
			{
				offsets.Add(exit.Offset);
			}
		}
		return offsets.ToArray();
	}

	/// <summary>
	/// Lower bound on leader length: the smallest straight distance from any member exit to the
	/// closest point of any safe edge. For example, an exit at offset (5,0) from center (0,0) whose
	/// nearest edge point is (5,12) gives 12 mm. With no offsets or no edges the result is +∞.
	/// </summary>
	private static double LeaderLengthLowerBoundMm(
		Vector2D[] memberExitOffsets,
		Point2D groupCenter,
		IReadOnlyList<SafeEdge> safeEdges)
	{
		var bound = double.PositiveInfinity;
		foreach (var offset in memberExitOffsets)
		{
			var exit = groupCenter + offset;
			for (int i = 0; i < safeEdges.Count; i++)
			{
				var edge = safeEdges[i];
				bound = System.Math.Min(
					bound,
					(exit - edge.ClosestPointTo(exit)).Length);
			}
		}
		return bound;
	}

	/// <summary>
	/// Linear scan for the pending center with the smallest bound, breaking ties by squared
	/// distance to the origin. It returns 0 when no bound is finite, and -1 only when the deadline
	/// expires mid-scan.
	/// </summary>
	private static int FindBestRelocationIndex(
		IReadOnlyList<Point2D> centers,
		Point2D origin,
		Vector2D[] memberExitOffsets,
		IReadOnlyList<SafeEdge> safeEdges,
		SecondarySearchDeadline deadline)
	{
		var bestIndex = 0;
		var bestBound = double.PositiveInfinity;
		var bestDistanceSquared = double.PositiveInfinity;
		for (int i = 0; i < centers.Count; i++)
		{
			// Checks the deadline at indices 0, 64, 128 and so on, keeping clock reads rare on
			// long lists.
			if ((i & 63) == 0 && deadline.IsExpired) return -1;
			var bound = LeaderLengthLowerBoundMm(memberExitOffsets, centers[i], safeEdges);
			var delta = centers[i] - origin;
			var distanceSquared = delta.X * delta.X + delta.Y * delta.Y;
			// Bounds differing by more than the tolerance decide the choice; within it, the center
			// nearer the origin wins.
			if (bound < bestBound - LeaderBoundToleranceMm ||
				(System.Math.Abs(bound - bestBound) <= LeaderBoundToleranceMm &&
				 distanceSquared < bestDistanceSquared - LeaderBoundToleranceMm))
			{
				bestBound = bound;
				bestDistanceSquared = distanceSquared;
				bestIndex = i;
			}
		}
		return bestIndex;
	}

	/// <summary>
	/// Linear search with a 0.01 mm radius, matching the duplicate rule used for visited and
	/// pending centers.
	/// </summary>
	private static bool ContainsPointWithinTolerance(
		IReadOnlyList<Point2D> points,
		Point2D point)
	{
		foreach (var candidate in points)
		{
			if ((candidate - point).Length <= 0.01) return true;
		}
		return false;
	}

	/// <summary>
	/// Total order for the pending set, using the same key sequence as the eager and streamed
	/// sorts. The same reference compares as zero, so Remove finds the minimum it was given.
	/// </summary>
	private static int CompareCandidates(SecondaryCandidateCenter left, SecondaryCandidateCenter right)
	{
		if (ReferenceEquals(left, right)) return 0;
		var comparison = left.ConservativeLeaderLowerBoundMm.CompareTo(
			right.ConservativeLeaderLowerBoundMm);
		if (comparison != 0) return comparison;
		comparison = left.Side.CompareTo(right.Side);
		if (comparison != 0) return comparison;
		comparison = left.OutwardDistanceMm.CompareTo(right.OutwardDistanceMm);
		if (comparison != 0) return comparison;
		comparison = left.LegalAreaIndex.CompareTo(right.LegalAreaIndex);
		if (comparison != 0) return comparison;
		comparison = left.AreaCandidateOrderIndex.CompareTo(right.AreaCandidateOrderIndex);
		if (comparison != 0) return comparison;
		return left.StableOrderIndex.CompareTo(right.StableOrderIndex);
	}

	/// <summary>
	/// Until a candidate is accepted, the configured maximum length serves as the value to beat, so
	/// over-long candidates are pruned from the start.
	/// </summary>
	private static double LeaderLengthToBeat(
		BestAccepted? best,
		SecondaryLeaderLimits limits) =>
		best?.LeaderLengthMm ?? limits.MaxLeaderLengthMm;

	/// <summary>
	/// True only when the bound strictly exceeds the target plus the tolerance. With no incumbent
	/// and an infinite maximum, no finite bound is ever pruned.
	/// </summary>
	private static bool CannotBeat(double leaderLowerBoundMm, double leaderLengthToBeatMm) =>
		leaderLowerBoundMm > leaderLengthToBeatMm + LeaderBoundToleranceMm;

	/// <summary>
	/// Ranking used for the incumbent, for the final sort and for relocation. Shorter leader wins,
	/// then smaller group-to-host distance, with both compared at 1e-9 mm. After that come lower
	/// side enum value, legal area index, area order, stable order, and finally outward distance.
	/// </summary>
	private static bool IsBetter(BestAccepted candidate, BestAccepted incumbent)
	{
		if (System.Math.Abs(candidate.LeaderLengthMm - incumbent.LeaderLengthMm) > 1e-9)
			return candidate.LeaderLengthMm < incumbent.LeaderLengthMm;
		if (System.Math.Abs(candidate.GroupToHostDistanceMm - incumbent.GroupToHostDistanceMm) > 1e-9)
			return candidate.GroupToHostDistanceMm < incumbent.GroupToHostDistanceMm;
		if (candidate.Candidate.Side != incumbent.Candidate.Side)
			return candidate.Candidate.Side < incumbent.Candidate.Side;
		if (candidate.Candidate.LegalAreaIndex != incumbent.Candidate.LegalAreaIndex)
			return candidate.Candidate.LegalAreaIndex < incumbent.Candidate.LegalAreaIndex;
		if (candidate.Candidate.AreaCandidateOrderIndex != incumbent.Candidate.AreaCandidateOrderIndex)
			return candidate.Candidate.AreaCandidateOrderIndex < incumbent.Candidate.AreaCandidateOrderIndex;
		if (candidate.Candidate.StableOrderIndex != incumbent.Candidate.StableOrderIndex)
			return candidate.Candidate.StableOrderIndex < incumbent.Candidate.StableOrderIndex;
		// As the last key, equal outward distances return false in both directions, so the pair
		// counts as equal in the final sort.
		return candidate.Candidate.OutwardDistanceMm < incumbent.Candidate.OutwardDistanceMm;
	}

	/// <summary>
	/// Places every member by translating its relative footprint to the group center. Only the
	/// owner gets the leader start, elbow and end points; the other members carry no leader
	/// geometry.
	/// </summary>
	private static IReadOnlyList<PlacedTag> BuildPlacedMembers(
		SecondaryRigidLayout layout,
		Point2D groupCenter,
		SecondarySearchRegionSide side,
		int ownerMemberIndex,
		SecondaryCustomLeaderRoute drawnRoute)
	{
		var zoneType = MapRegionToZone(side);
		var placedMembers = new PlacedTag[layout.Members.Count];
		for (int i = 0; i < layout.Members.Count; i++)
		{
			var member = layout.Members[i];
			var absoluteFootprint = SecondaryCandidateValidator.TranslateFootprint(
				member.RelativeFootprint,
				groupCenter);
			var center = absoluteFootprint.ExactBox.Center;
			// Exactly one member can be the owner. An index of -1 would leave every member without
			// a leader.
			var isOwner = i == ownerMemberIndex;
			placedMembers[i] = new PlacedTag(
				member.Candidate.Candidate,
				member.Candidate.Geometry.InstanceName,
				null,
				center,
				member.Orientation,
				member.RotationRadians,
				member.MeasurementRotationCorrectionRadians,
				isOwner,
				isOwner ? drawnRoute.EndPoint : null,
				absoluteFootprint,
				isOwner ? drawnRoute.ElbowPoint : null,
				member.MeasurementTagCenterToAnchorOffset,
				zoneType,
				FamilyName: member.Candidate.Geometry.FamilyName,
				SkipViewReadabilityFlip: member.SkipViewReadabilityFlip,
				ReadableAngleMode: member.ReadableAngleMode)
			{
				MeasurementTagCenterToLeaderAttachOffset =
					member.Candidate.MeasurementTagCenterToLeaderAttachOffset,
				LeaderStartPoint = isOwner ? drawnRoute.StartPoint : null
			};
		}
		return placedMembers;
	}

	/// <summary>
	/// Maps the search side to the zone recorded on each placed tag, with any other side value
	/// treated as the right zone.
	/// </summary>
	private static ZoneTypeName MapRegionToZone(SecondarySearchRegionSide side)
	{
		return side switch
		{
			SecondarySearchRegionSide.Left => ZoneTypeName.WorldLeftZone,
			SecondarySearchRegionSide.Right => ZoneTypeName.WorldRightZone,
			SecondarySearchRegionSide.Top => ZoneTypeName.WorldAboveZone,
			SecondarySearchRegionSide.Bottom => ZoneTypeName.WorldBelowZone,
			_ => ZoneTypeName.WorldRightZone
		};
	}

	/// <summary>
	/// Stage at which a candidate was rejected. None marks acceptance and is never counted.
	/// </summary>
	private enum CandidateFailureKind
	{
		None,
		OriginalForbidden,
		CropOutOfBounds,
		Collision,
		Route,
		LeaderTooLong
	}

	/// <summary>
	/// Per-kind rejection counters whose ToString is embedded in the scan and metrics log lines.
	/// </summary>
	private sealed class CandidateRejections
	{
		private int _originalForbidden;
		private int _cropOutOfBounds;
		private int _collision;
		private int _route;
		private int _leaderTooLong;

		public void Count(CandidateFailureKind kind)
		{
			switch (kind)
			{
				case CandidateFailureKind.OriginalForbidden:
					_originalForbidden++;
					break;
				case CandidateFailureKind.CropOutOfBounds:
					_cropOutOfBounds++;
					break;
				case CandidateFailureKind.Collision:
					_collision++;
					break;
				case CandidateFailureKind.Route:
					_route++;
					break;
				case CandidateFailureKind.LeaderTooLong:
					_leaderTooLong++;
					break;
				// Passing None throws, so callers count only rejected candidates.
				default:
					throw new ArgumentOutOfRangeException(
						nameof(kind),
						kind,
						"Only rejected candidates are counted.");
			}
		}

		public override string ToString() =>
			$"originalForbidden={_originalForbidden} cropRejects={_cropOutOfBounds} " +
			$"collisionRejects={_collision} routeRejects={_route} " +
			$"leaderTooLongRejects={_leaderTooLong}";
	}

	/// <summary>
	/// An accepted center with its chosen route and ranking keys. OwnerMemberIndex stays -1 until
	/// ResolveOwnerBaseline sets the member that carries the leader.
	/// </summary>
	private sealed record BestAccepted(
		SecondaryCandidateCenter Candidate,
		SecondaryCustomLeaderRoute Route,
		double LeaderLengthMm,
		double GroupToHostDistanceMm,
		int OwnerMemberIndex = -1);
}
