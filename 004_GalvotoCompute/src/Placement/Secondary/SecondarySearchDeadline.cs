using System.Diagnostics;

namespace Galvoto.Compute.Placement.Secondary;

/// <summary>
/// wall-clock budget for one placement request, shared by every search phase.
/// Evaluates the monotonic stopwatch (GetTimestamp) - never DateTime.UtcNow.
/// </summary>
internal readonly struct SecondarySearchDeadline
{
    private readonly long _expiresAtTimestamp;

    private SecondarySearchDeadline(long expiresAtTimestamp)
    {
        _expiresAtTimestamp = expiresAtTimestamp;
    }

    /// <summary>
    /// long.MaxValue is never reached by a timestamp, so this deadline never expires.
    /// </summary>
    public static SecondarySearchDeadline None => new(long.MaxValue);

    public bool IsExpired => Stopwatch.GetTimestamp() >= _expiresAtTimestamp;

    /// <summary>
    /// Starts a budget of limitMs from now. limitMs must be a non-negative
    /// wall-clock budget, or positive infinity for an unbounded search - no
    /// implicit cap is applied anywhere.
    /// </summary>
    public static SecondarySearchDeadline StartingNow(double limitMs)
    {
        ValidateLimit(limitMs, nameof(limitMs));
        // Infinity must return before the tick conversion, which cannot hold it in a long.
        if (double.IsPositiveInfinity(limitMs))
        {
            return None;
        }
        // Converts milliseconds to stopwatch ticks. 250 ms at Frequency 10,000,000 gives 2,500,000
        // ticks. A limit of 0 is expired immediately.
        var typedEndThousand = (long)(limitMs * Stopwatch.Frequency / 1000.0);
        return new SecondarySearchDeadline(Stopwatch.GetTimestamp() + typedEndThousand);
    }

    public static void ValidateLimit(double limitMs, string parameterName)
    {
        // NaN is tested explicitly because NaN < 0 is false.
        if (double.IsNaN(limitMs) || limitMs < 0d)
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                limitMs,
                "A secondary search time limit must be zero or positive.");
        }
    }
}
