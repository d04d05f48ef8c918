using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Galvoto.Compute.Logging;

namespace Galvoto.Compute.Progress;

public static class AutoTagLiveProgress
{
    private static readonly object CancelGate = new();

    private static bool _enabled;
    private static bool _cancelRequested;
    private static bool _cancelLocked;
    private static bool _cancelSignal;
    private static int _currentPhase = NoPhase;
    private static bool _runStarted;
    private static bool _runEnded;
    private static bool _reviewPending;
    private static bool _interactionPaused;
    private static int _unitsDone;
    private static int _unitsTotal;
    private static int _phaseStep;
    private static int _pipeWaveIndex;

    /// <summary>
    /// Steps 0-1 are fixed (primary placement, secondary pass); <b>2+2k</b> pairs the
    /// pipe leader survey of wave k with its placement.
    /// </summary>
    public const int PipeLeaderFirstStep = 2;

    public const int PipeLeaderStepsPerWave = 2;

    /// <summary>
    /// Distinct pipe-leader waves this run.
    /// </summary>
    private static int _pipeWaveCount = 1;

    private static int _observedPhaseMask;

    private const int NoPhase = -1;

    /// <summary>
    /// Non-cancel fields are written first with plain volatile stores. The lock below publishes
    /// them alongside the enabled flag.
    /// </summary>
    public static void Reset(bool enabled)
    {
        // Plain pre-run state, so keep it ahead of the enabled flip and ride
        // the same fence: anything reading this without going through the
        // lock must see it committed before _enabled reads true.
        if (enabled)
            Volatile.Write(ref _reviewPending, false);

        Volatile.Write(ref _runStarted, false);
        Volatile.Write(ref _runEnded, false);
        Volatile.Write(ref _interactionPaused, false);
        Volatile.Write(ref _currentPhase, NoPhase);
        Volatile.Write(ref _unitsDone, 0);
        Volatile.Write(ref _unitsTotal, 0);
        Volatile.Write(ref _phaseStep, 0);
        // Only the pipe-leader step helpers on the run's own thread read this, so a plain write is
        // used.
        _pipeWaveIndex = 0;
        Volatile.Write(ref _pipeWaveCount, 1);
        Volatile.Write(ref _observedPhaseMask, 0);

        // The cancel flags and the enabled flip travel together:
        // LockForCommit serializes against this write, so cancel can't slip
        // through between the flag clears and the enabled flip.
        lock (CancelGate)
        {
            Volatile.Write(ref _cancelSignal, false);
            Volatile.Write(ref _cancelRequested, false);
            Volatile.Write(ref _cancelLocked, false);
            Volatile.Write(ref _enabled, enabled);
        }
    }

    /// <summary>
    /// Called at the start of the run itself, once its gates have passed. Lets
    /// the progress window tell "still idling" apart from "running", since
    /// <see cref="MarkRunEnded"/> alone can't.
    /// </summary>
    public static void MarkRunStarted()
    {
        // Without this guard, a started flag left over from a disabled run would make the window
        // show a run in progress.
        if (!Volatile.Read(ref _enabled))
            return;
        Volatile.Write(ref _runStarted, true);
    }

    /// <summary>
    /// Set when the run ended with a review to follow; stays set until the
    /// review window has opened.
    /// </summary>
    public static bool ReviewPending => Volatile.Read(ref _reviewPending);

    /// <summary>Consumes the pending flag, once the review window has opened.</summary>
    public static void MarkReviewShown() => Volatile.Write(ref _reviewPending, false);

    /// <summary>
    /// Closes the cancel window when the run ends and drops any cancel signal
    /// still standing. With <paramref name="reviewFollows"/> the review is
    /// flagged as pending.
    /// </summary>
    public static void MarkRunEnded(bool reviewFollows = false)
    {
        // Sharing the lock with RequestCancel means a cancel either lands before the window closes
        // or is refused afterwards. A signal can't survive the end of the run.
        lock (CancelGate)
        {
            if (!_enabled)
                return;
            Volatile.Write(ref _cancelLocked, true);
            Volatile.Write(ref _cancelSignal, false);
        }

        // The review flag is written before the ended flag. A reader that sees RunEnded therefore
        // also sees ReviewPending.
        if (reviewFollows)
            Volatile.Write(ref _reviewPending, true);
        Volatile.Write(ref _runEnded, true);
    }

    public static void OnPhaseBegin(Logging.PhaseKind kind)
    {
        if (!Volatile.Read(ref _enabled))
            return;
        // A pending cancel aborts here, before any counters for the new phase are touched.
        ThrowIfCancelRequested();

        Volatile.Write(ref _unitsDone, 0);
        Volatile.Write(ref _unitsTotal, 0);
        Volatile.Write(ref _phaseStep, 0);
        _pipeWaveIndex = 0;
        Volatile.Write(ref _pipeWaveCount, 1);
        // Each phase kind sets its own bit, so the mask accumulates every phase seen since Reset.
        Volatile.Write(ref _observedPhaseMask, Volatile.Read(ref _observedPhaseMask) | (1 << (int)kind));
        // The phase is written last and Snapshot reads it first. A snapshot that sees the new
        // phase also sees its zeroed counters.
        Volatile.Write(ref _currentPhase, (int)kind);
    }

    public static void ReportUnitDone()
    {
        if (!Volatile.Read(ref _enabled))
            return;
        // Interlocked, because several workers may report units at the same time.
        Interlocked.Increment(ref _unitsDone);
    }

    public static void BeginStep(int step, int unitsTotal) => BeginPhaseStep(step, unitsTotal);

    public static void BeginElementRead(int totalElements) => BeginPhaseStep(step: 0, totalElements);

    public static void BeginAnnotationScanStep(int step, int total) => BeginPhaseStep(step, total);

    /// <summary>
    /// Polled by worker threads to abort a run.
    /// </summary>
    public static bool IsCancellationRequested => Volatile.Read(ref _cancelSignal);

    public static void BeginRawTagCreation(int totalCandidates) => BeginPhaseStep(0, totalCandidates);

    public static void BeginRawTagCommit() => BeginPhaseStep(1, unitsTotal: 0);

    public static void BeginTagFootprintExport(int totalTags) => BeginPhaseStep(2, totalTags);

    public static void BeginTagFootprintProcessing(int totalUnits) => BeginPhaseStep(3, totalUnits);

    public static void BeginTagMeasurement(int totalRawTags) => BeginPhaseStep(4, totalRawTags);

    public static void BeginPrimaryPlacement(int totalCandidates) => BeginPhaseStep(0, totalCandidates);

    public static void BeginSecondaryPass(int totalGroups) => BeginPhaseStep(1, totalGroups);

    public static void ReportGroupStarted() => ReportUnitDone();

    /// <summary>
    /// Wave k's survey is step 2+2k. For example, wave 1 surveys at step 4 and places at step 5.
    /// </summary>
    public static void BeginPipeLeaderSurvey(int totalBundles) =>
        BeginPhaseStep(PipeLeaderFirstStep + PipeLeaderStepsPerWave * _pipeWaveIndex, totalBundles);

    public static void BeginPipeLeaderPlacement(int totalBundles) =>
        BeginPhaseStep(PipeLeaderFirstStep + PipeLeaderStepsPerWave * _pipeWaveIndex + 1, totalBundles);

    /// <summary>
    /// Starts wave <paramref name="index"/> of <paramref name="count"/> and opens
    /// its survey step.
    /// </summary>
    public static void BeginPipeLeaderWave(int index, int count)
    {
        if (!Volatile.Read(ref _enabled))
            return;
        // The index must be set before the survey call, because that call computes its step from
        // it.
        _pipeWaveIndex = index;
        Volatile.Write(ref _pipeWaveCount, count);
        BeginPipeLeaderSurvey(0);
    }

    /// <summary>
    /// Step 2+2*count lies past the last wave. With 3 waves that is step 8, which ForStep shows as
    /// all waves done.
    /// </summary>
    public static void CompletePipeLeaderWaves() =>
        BeginPhaseStep(PipeLeaderFirstStep + PipeLeaderStepsPerWave * Volatile.Read(ref _pipeWaveCount), 0);

    public static void ReportBundleStarted() => ReportUnitDone();

    public static void BeginTagWrite(int totalTags) => BeginPhaseStep(0, totalTags);

    public static void BeginTagCleanup(int totalRecords) => BeginPhaseStep(1, totalRecords);

    public static void BeginPrimaryWriteCommit() => BeginPhaseStep(2, unitsTotal: 0);

    public static void BeginSecondaryTagWrite(int totalTags) => BeginPhaseStep(3, totalTags);

    public static void BeginSecondaryWriteCommit() => BeginPhaseStep(4, unitsTotal: 0);

    /// <summary>Step 1: markers for review, counted as a single unit.</summary>
    public static void BeginReviewMarkers() => BeginPhaseStep(1, unitsTotal: 1);

    /// <summary>Step 2: the final tag commit, counted as a single unit.</summary>
    public static void BeginFinalTagCommit() => BeginPhaseStep(2, unitsTotal: 1);

    private static void BeginPhaseStep(int step, int unitsTotal)
    {
        if (!Volatile.Read(ref _enabled))
            return;
        // The step is written last and Snapshot reads it first. A snapshot showing the new step
        // also shows its reset count and total.
        Volatile.Write(ref _unitsDone, 0);
        Volatile.Write(ref _unitsTotal, unitsTotal);
        Volatile.Write(ref _phaseStep, step);
    }

    public static void SetInteractionPaused(bool paused)
    {
        if (!Volatile.Read(ref _enabled))
            return;
        Volatile.Write(ref _interactionPaused, paused);
    }

    public static void LockForCommit()
    {
        lock (CancelGate)
        {
            if (!_enabled)
                return;
            // A cancel that arrived before the lock still wins. Once locked, later requests are
            // only recorded.
            if (_cancelSignal)
                ThrowCancelled();
            Volatile.Write(ref _cancelLocked, true);
            // Once the run is committing, a stale signal must not reach workers that poll
            // IsCancellationRequested.
            Volatile.Write(ref _cancelSignal, false);
        }
    }

    public static void RequestCancel()
    {
        lock (CancelGate)
        {
            // The request is recorded even when refused, so the window can show it was asked for
            // after commit began.
            Volatile.Write(ref _cancelRequested, true);
            if (!_enabled || _cancelLocked)
                return;
            Volatile.Write(ref _cancelSignal, true);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ThrowIfCancelRequested()
    {
        if (Volatile.Read(ref _cancelSignal))
            ThrowCancelled();
    }

    /// <summary>
    /// Keeping the throw out of line lets the inlined check stay small.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ThrowCancelled() => throw new OperationCanceledException("The run was cancelled from the progress window.");

    public readonly record struct ProgressSnapshot(
        bool RunStarted,
        bool RunEnded,
        PhaseKind? CurrentPhase,
        int UnitsDone,
        int UnitsTotal,
        int PhaseStep,
        int ObservedPhaseMask,
        bool CancelRequested,
        bool CancelLocked,
        bool InteractionPaused)
    {
        public bool RunStarted { get; init; } = RunStarted;
        public bool RunEnded { get; init; } = RunEnded;
        public PhaseKind? CurrentPhase { get; init; } = CurrentPhase;
        public int UnitsDone { get; init; } = UnitsDone;
        public int UnitsTotal { get; init; } = UnitsTotal;
        public int PhaseStep { get; init; } = PhaseStep;
        public int ObservedPhaseMask { get; init; } = ObservedPhaseMask;
        public bool CancelRequested { get; init; } = CancelRequested;
        public bool CancelLocked { get; init; } = CancelLocked;
        public bool InteractionPaused { get; init; } = InteractionPaused;
        /// <summary>
        /// This is not part of the positional parameters. It defaults to 1 so ForStep never divides
        /// by zero waves when the caller leaves it unset.
        /// </summary>
        public int PipeWaveCount { get; init; } = 1;
    }

    public static ProgressSnapshot Snapshot()
    {
        int phase = Volatile.Read(ref _currentPhase);
        int step = Volatile.Read(ref _phaseStep);
        int waves = Volatile.Read(ref _pipeWaveCount);
        int unitsTotal = Volatile.Read(ref _unitsTotal);
        int unitsDone = Volatile.Read(ref _unitsDone);
        bool started = Volatile.Read(ref _runStarted);
        bool ended = Volatile.Read(ref _runEnded);

        return new ProgressSnapshot(
            RunStarted: started,
            RunEnded: ended,
            CurrentPhase: phase == NoPhase ? null : (PhaseKind)phase,
            UnitsDone: unitsDone,
            UnitsTotal: unitsTotal,
            PhaseStep: step,
            ObservedPhaseMask: Volatile.Read(ref _observedPhaseMask),
            CancelRequested: Volatile.Read(ref _cancelRequested),
            CancelLocked: Volatile.Read(ref _cancelLocked),
            InteractionPaused: Volatile.Read(ref _interactionPaused))
        { PipeWaveCount = waves };
    }
}
