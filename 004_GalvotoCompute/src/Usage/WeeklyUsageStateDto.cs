namespace Galvoto.Compute.Usage;

/// <summary>
/// Weekly usage counters of one feature as kept on disk: the running week, and the last finished
/// week that has not been sent yet.
/// </summary>
public sealed class WeeklyUsageStateDto
{
    /// <summary>Monday of the running week, "yyyy-MM-dd" (UTC); null before the first run.</summary>
    public string? WeekStartUtc { get; set; }

    public Dictionary<string, long> Counters { get; set; } = new(StringComparer.Ordinal);

    public string? PendingWeekStartUtc { get; set; }

    public Dictionary<string, long> PendingCounters { get; set; } = new(StringComparer.Ordinal);
}
