using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Galvoto.Compute.Progress;

namespace Galvoto.Compute.Logging
{
    /// <summary>
    /// Samples the engine's own pipeline phases. All self-timing funnels through here so a new
    /// phase cannot be measured with an ad-hoc <see cref="Stopwatch"/>.
    /// </summary>
    public static class PipelineStopwatch
    {
        /// <summary>
        /// These collections are not locked, so phases must begin and end on one thread at a time.
        /// </summary>
        private static readonly Dictionary<PhaseKind, System.TimeSpan> Accumulated = new();
        private static readonly Dictionary<PhaseKind, Stopwatch> Active = new();
        /// <summary>
        /// Phases in the order they first began. A phase begun again keeps its first position.
        /// </summary>
        private static readonly List<PhaseKind> Order = new();

        /// <summary>
        /// Always emits a progress event so the elapsed `t` advances for UI work. Performance
        /// diagnostic timing remains a no-op unless that logger was explicitly enabled.
        /// </summary>
        public static IDisposable BeginPhase(PhaseKind kind)
        {
            // Progress is raised before the enabled check, so the UI clock moves even when timing
            // is off.
            AutoTagLiveProgress.OnPhaseBegin(kind);
            if (!AutoTagPerformanceDiagnosticsLogger.Enabled)
            {
                return NoopScope.Instance;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            // Beginning a phase that is already open replaces its live stopwatch. Each scope still
            // adds its own time when disposed.
            Active[kind] = stopwatch;
            if (!Order.Contains(kind))
            {
                Order.Add(kind);
            }
            return new PhaseScope(kind, stopwatch);
        }

        /// <summary>
        /// Reads the recorded split, then resets the recorder for the next run.
        /// </summary>
        public static PipelineRunTiming Build()
        {
            List<PhaseDuration> phases = Order.Select(kind => new PhaseDuration(kind, ResolveElapsed(kind))).ToList();
            // The total is the sum of the phase times, so nested phases count twice. An outer 10
            // ms phase holding an inner 4 ms phase totals 14 ms.
            long totalTicks = phases.Sum(phase => phase.Elapsed.Ticks);

            // Reset after reading so the next run starts empty. A scope disposed after this adds
            // to the new run's sums.
            Accumulated.Clear();
            Active.Clear();
            Order.Clear();

            return new PipelineRunTiming(phases, System.TimeSpan.FromTicks(totalTicks));
        }

        private static System.TimeSpan ResolveElapsed(PhaseKind kind)
        {
            // A finished sum wins even if the phase is open again, so time from a still-open
            // repeat is left out.
            if (Accumulated.TryGetValue(kind, out System.TimeSpan elapsed))
            {
                return elapsed;
            }
            // A phase that never finished reports its live elapsed time so far.
            if (Active.TryGetValue(kind, out Stopwatch? stopwatch))
            {
                return stopwatch.Elapsed;
            }
            return System.TimeSpan.Zero;
        }

        private sealed class NoopScope : IDisposable
        {
            internal static NoopScope Instance { get; } = new();

            public void Dispose()
            {
            }
        }

        private sealed class PhaseScope : IDisposable
        {
            private readonly PhaseKind kind;
            private readonly Stopwatch stopwatch;
            private readonly AutoTagPerformanceDiagnosticsLogger.TimingScope timing;
            private bool disposed;

            internal PhaseScope(PhaseKind kind, Stopwatch stopwatch)
            {
                this.kind = kind;
                this.stopwatch = stopwatch;
                timing = AutoTagPerformanceDiagnosticsLogger.BeginTiming($"phase.{kind}");
            }

            public void Dispose()
            {
                // Guards against a second Dispose adding the same elapsed time twice.
                if (disposed)
                {
                    return;
                }
                disposed = true;

                stopwatch.Stop();
                timing.Dispose();
                // Repeats of one phase add up: runs of 3 ms and 5 ms give 8 ms.
                if (Accumulated.TryGetValue(kind, out System.TimeSpan previous))
                {
                    Accumulated[kind] = previous + stopwatch.Elapsed;
                    return;
                }
                Accumulated[kind] = stopwatch.Elapsed;
            }
        }
    }

    public readonly record struct PhaseDuration(PhaseKind Kind, System.TimeSpan Elapsed);

    /// <summary>
    /// The engine's own time split for a run.
    /// </summary>
    public sealed record PipelineRunTiming(
        IReadOnlyList<PhaseDuration> Phases,
        System.TimeSpan Total);
}
