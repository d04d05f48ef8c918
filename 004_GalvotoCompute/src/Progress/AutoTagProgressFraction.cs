using System;
using System.Collections.Generic;
using Galvoto.Compute.Logging;

namespace Galvoto.Compute.Progress;

/// <summary>
/// Where in the whole run the bar sits, as a 0..1 fraction per step.
/// </summary>
/// <remarks>
/// The per-step shares come from the caller; this lookup is pure so it's
/// testable without a running window.
/// </remarks>
public static class AutoTagProgressFraction
{
    public static double ForStep(
        in AutoTagLiveProgress.ProgressSnapshot snapshot,
        IReadOnlyList<double> shares)
    {
        // Zero-unit steps such as the commits report 0 within the step. Overshooting counts are
        // capped at 1.
        double within = snapshot.UnitsTotal > 0 ? Math.Min(1.0, snapshot.UnitsDone / (double)snapshot.UnitsTotal) : 0.0;

        int step = snapshot.PhaseStep;
        double fraction = 0.0;

        // Placement needs at least four shares: two base steps plus the survey and placement pair.
        if (snapshot.CurrentPhase == PhaseKind.Placement && step >= AutoTagLiveProgress.PipeLeaderFirstStep)
        {
            int firstWaveStep = AutoTagLiveProgress.PipeLeaderFirstStep;
            int stepsPerWave = AutoTagLiveProgress.PipeLeaderStepsPerWave;
            int waveIndex = (step - firstWaveStep) / stepsPerWave;
            int stepInWave = (step - firstWaveStep) % stepsPerWave;

            for (int baseStep = 0; baseStep < firstWaveStep; baseStep++)
                fraction += shares[baseStep];

            // Each wave's survey + placement pair is one leader pass, so it
            // carries a single wave's worth of the slot those two steps share.
            double waveSlot = shares[firstWaveStep] + shares[firstWaveStep + 1];
            if (waveIndex >= snapshot.PipeWaveCount)
                return fraction + waveSlot; // past the last wave - nothing left to animate

            // Survey (0) fills the first slice of the wave; placement (1)
            // runs 0..1 within its own slice after it.
            double waveFraction = stepInWave == 0 ? 0.0 : shares[firstWaveStep];
            waveFraction += shares[firstWaveStep + stepInWave] * within;

            // For example, with shares [0.2,0.2,0.3,0.3], 2 waves, step 5 and within 0.5, the
            // result is 0.4 + (0.6*1 + 0.45)/2 = 0.925.
            return fraction + (waveSlot * waveIndex + waveFraction) / snapshot.PipeWaveCount;
        }

        // Clamp out-of-range steps rather than leave the step without a share.
        step = Math.Max(0, Math.Min(step, shares.Count - 1));

        for (int baseStep = 0; baseStep < step; baseStep++)
            fraction += shares[baseStep];

        return fraction + (shares[step] * within);
    }
}
