/*
 * Holds live progress for one run in static fields that any thread can update and a reader can
 * poll through Snapshot. Every update method does nothing until Reset(true) is called, so Reset
 * opens each run. After that, a run is marked as started, each phase is opened with OnPhaseBegin,
 * each step with BeginPhaseStep, and each finished unit with ReportUnitDone.
 */
using System.Runtime.CompilerServices;

namespace Galvoto.Compute.Progress;

public static class StartupBoosterLiveProgress
{
    private static bool _enabled;
    private static bool _runStarted;
    private static bool _runEnded;
    /// <summary>
    /// For example, stage 2 sets mask bit 4 and stores 3 in bits 4–7, giving 4 + 48 = 52.
    /// </summary>
    private static int _stageState; // low 4 bits: observed stage mask; next 4 bits: current stage + 1
    private static int _unitsDone;
    private static int _unitsTotal;
    private static int _phaseStep;
    private static int _phaseStepsTotal;
    private static string _stepName = string.Empty;

    private const int NoStage = 0;
    public const int BuildStepsTotal = 5;
    private const int StageShift = 4;
    private const int StageMaskBits = 15;
    private const int PackedStageMask = 15;

    /// <summary>
    /// The enabled flag is written last, so the other fields are cleared before updates are let
    /// through again.
    /// </summary>
    public static void Reset(bool enabled)
    {
        Volatile.Write(ref _runStarted, false);
        Volatile.Write(ref _runEnded, false);
        Volatile.Write(ref _stageState, NoStage);
        Volatile.Write(ref _unitsDone, 0);
        Volatile.Write(ref _unitsTotal, 0);
        Volatile.Write(ref _phaseStep, 0);
        Volatile.Write(ref _phaseStepsTotal, 0);
        Volatile.Write(ref _stepName, string.Empty);
        Volatile.Write(ref _enabled, enabled);
    }

    public static void MarkRunStarted()
    {
        if (!Volatile.Read(ref _enabled)) return;
        Volatile.Write(ref _runStarted, true);
    }

    public static void MarkRunEnded()
    {
        if (!Volatile.Read(ref _enabled)) return;
        Volatile.Write(ref _runEnded, true);
    }

    /// <summary>
    /// Clears the unit and step counters for the new phase, and keeps the step total at 1 or more.
    /// </summary>
    public static void OnPhaseBegin(StartupBoosterStage stage, int stepsTotal)
    {
        if (!Volatile.Read(ref _enabled)) return;
        Volatile.Write(ref _unitsDone, 0);
        Volatile.Write(ref _unitsTotal, 0);
        Volatile.Write(ref _phaseStep, 0);
        Volatile.Write(ref _phaseStepsTotal, Math.Max(1, stepsTotal));
        Volatile.Write(ref _stepName, string.Empty);
        var stageState = Volatile.Read(ref _stageState);
        // The earlier mask is kept with the new stage's bit added, but only bits 0–3 survive the
        // mask, so only stages 0 through 3 are recorded in it.
        var observed = (stageState & PackedStageMask) | (1 << (int)stage);
        var current = ((int)stage) + 1;
        Volatile.Write(ref _stageState, observed | (current << StageShift));
    }

    public static void BeginPhaseStep(int step, int unitsTotal, string? stepName = null)
    {
        if (!Volatile.Read(ref _enabled)) return;
        Volatile.Write(ref _unitsDone, 0);
        Volatile.Write(ref _unitsTotal, unitsTotal);
        // The step name is trimmed, and a null name becomes empty.
        Volatile.Write(ref _stepName, stepName?.Trim() ?? string.Empty);
        Volatile.Write(ref _phaseStep, step);
    }

    public static void ReportUnitDone()
    {
        if (!Volatile.Read(ref _enabled)) return;
        // Interlocked keeps the count correct when several threads report units at the same time.
        Interlocked.Increment(ref _unitsDone);
    }

    /// <summary>
    /// Snapshot is not gated by the enabled flag, so it returns whatever values are stored.
    /// </summary>
    public static ProgressSnapshot Snapshot()
    {
        var stageState = Volatile.Read(ref _stageState);
        var step = Volatile.Read(ref _phaseStep);
        var total = Volatile.Read(ref _unitsTotal);
        var done = Volatile.Read(ref _unitsDone);
        var current = (stageState >> StageShift) & PackedStageMask;
        var runStarted = Volatile.Read(ref _runStarted);
        var runEnded = Volatile.Read(ref _runEnded);
        // A stored zero means no phase has begun, and it maps to a null stage.
        StartupBoosterStage? currentStage = current == NoStage
            ? null
            : (StartupBoosterStage)(current - 1);
        return new ProgressSnapshot(
            RunStarted: runStarted,
            RunEnded: runEnded,
            CurrentStage: currentStage,
            UnitsDone: done,
            UnitsTotal: total,
            PhaseStep: step,
            PhaseStepsTotal: Volatile.Read(ref _phaseStepsTotal),
            StepName: Volatile.Read(ref _stepName),
            ObservedStageMask: stageState & PackedStageMask);
    }

    public readonly record struct ProgressSnapshot(
        bool RunStarted,
        bool RunEnded,
        StartupBoosterStage? CurrentStage,
        int UnitsDone,
        int UnitsTotal,
        int PhaseStep,
        int PhaseStepsTotal,
        string StepName,
        int ObservedStageMask);
}
