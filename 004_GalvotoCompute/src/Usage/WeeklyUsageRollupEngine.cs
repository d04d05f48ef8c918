namespace Galvoto.Compute.Usage;

/// <summary>
/// Rolls run counters into weeks. When a run falls in a later week, the running week's counters
/// become pending (to be sent once) and the new week starts from the run's delta. Every call
/// returns a new state; the argument is left as it was.
/// </summary>
public static class WeeklyUsageRollupEngine
{
    public static bool HasPending(WeeklyUsageStateDto state)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        return !string.IsNullOrEmpty(state.PendingWeekStartUtc);
    }

    public static WeeklyUsageStateDto ClearPending(WeeklyUsageStateDto state)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        return new WeeklyUsageStateDto
        {
            WeekStartUtc = state.WeekStartUtc,
            Counters = Copy(state.Counters),
        };
    }

    public static WeeklyUsageStateDto ApplyDelta(
        WeeklyUsageStateDto state,
        string currentWeekStartUtc,
        IReadOnlyDictionary<string, long> delta)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        if (string.IsNullOrWhiteSpace(currentWeekStartUtc)) throw new ArgumentException("Week start is required.", nameof(currentWeekStartUtc));
        if (delta is null) throw new ArgumentNullException(nameof(delta));

        var next = new WeeklyUsageStateDto
        {
            WeekStartUtc = state.WeekStartUtc,
            Counters = Copy(state.Counters),
            PendingWeekStartUtc = state.PendingWeekStartUtc,
            PendingCounters = Copy(state.PendingCounters),
        };

        if (string.IsNullOrEmpty(next.WeekStartUtc))
        {
            next.WeekStartUtc = currentWeekStartUtc;
        }
        else if (string.CompareOrdinal(currentWeekStartUtc, next.WeekStartUtc) > 0)
        {
            // The running week has ended. An earlier week still unsent keeps its start date and
            // takes these counters too, so no run is lost.
            if (next.Counters.Count > 0)
            {
                next.PendingWeekStartUtc ??= next.WeekStartUtc;
                Add(next.PendingCounters, next.Counters);
            }

            next.WeekStartUtc = currentWeekStartUtc;
            next.Counters = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        Add(next.Counters, delta);
        return next;
    }

    private static Dictionary<string, long> Copy(IReadOnlyDictionary<string, long>? counters)
    {
        var copy = new Dictionary<string, long>(StringComparer.Ordinal);
        if (counters is not null)
            Add(copy, counters);
        return copy;
    }

    private static void Add(Dictionary<string, long> target, IReadOnlyDictionary<string, long> delta)
    {
        foreach (var pair in delta)
        {
            target.TryGetValue(pair.Key, out var value);
            target[pair.Key] = value + pair.Value;
        }
    }
}
