using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Revit.Host.Update;

/// <summary>Single-flight gate for silent auto-check HTTP work — no Revit UI.</summary>
internal sealed class AutoUpdateInFlightGate
{
    private int _checkInFlight;

    public bool IsInFlight => Volatile.Read(ref _checkInFlight) != 0;

    /// <summary>
    /// Starts one background check if none is in flight. Returns true when a task was scheduled.
    /// </summary>
    public bool TryStart(
        Func<CancellationToken, Task> work,
        CancellationToken cancellationToken,
        out Task startedTask)
    {
        if (work is null) throw new ArgumentNullException(nameof(work));

        // The out value must be set on every path; it stays null when false is returned.
        startedTask = null!;
        if (cancellationToken.IsCancellationRequested) return false;

        // The compare-and-swap from 0 to 1 lets exactly one caller win; the others return false.
        if (Interlocked.CompareExchange(ref _checkInFlight, 1, 0) != 0)
        {
            return false;
        }

        try
        {
            startedTask = Task.Run(async () =>
            {
                try
                {
                    await work(cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Cleared inside the task, so the flag drops before the task completes,
                    // whether or not the work throws.
                    Interlocked.Exchange(ref _checkInFlight, 0);
                }
            });
            return true;
        }
        catch
        {
            // If Task.Run itself throws, the flag is released so later checks are not blocked.
            Interlocked.Exchange(ref _checkInFlight, 0);
            throw;
        }
    }
}
