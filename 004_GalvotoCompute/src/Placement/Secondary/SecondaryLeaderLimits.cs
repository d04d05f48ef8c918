namespace Galvoto.Compute.Placement.Secondary;

using System;
using Galvoto.Compute.Elements;

/// <summary>
/// Immutable user-visible metric limits for one exact secondary group plan.
/// No group placement service, diagnostics stream, send gate, queue, count/budget/size/priority/order setting, frame, finishing command, or UI belongs here.
/// </summary>
public sealed record SecondaryLeaderLimits
{
    /// <summary>
    /// Documented default maximum total leader length for recursive plan.
    /// </summary>
    public static SecondaryLeaderLimits Default { get; } = new(
        maxLeaderLengthMm: 3000.0,
        tagClearSearchTimeLimitMs: 3000.0);

    /// <summary>
    /// NaN, zero and negative lengths are rejected; positive infinity passes this check. The time
    /// limit's own validation lives in SecondarySearchDeadline.
    /// </summary>
    public SecondaryLeaderLimits(double maxLeaderLengthMm, double tagClearSearchTimeLimitMs)
    {
        if (double.IsNaN(maxLeaderLengthMm) || maxLeaderLengthMm <= 0.0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxLeaderLengthMm),
                maxLeaderLengthMm,
                "The maximum leader length must be positive.");
        }

        SecondarySearchDeadline.ValidateLimit(
            tagClearSearchTimeLimitMs,
            nameof(tagClearSearchTimeLimitMs));

        MaxLeaderLengthMm = maxLeaderLengthMm;
        TagClearSearchTimeLimitMs = tagClearSearchTimeLimitMs;
    }

    public double MaxLeaderLengthMm { get; }

    public double TagClearSearchTimeLimitMs { get; }
}
