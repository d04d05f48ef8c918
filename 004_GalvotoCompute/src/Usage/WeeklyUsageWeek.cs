using System.Globalization;

namespace Galvoto.Compute.Usage;

public static class WeeklyUsageWeek
{
    /// <summary>The Monday that starts the UTC week of <paramref name="utcNow"/>, as "yyyy-MM-dd".</summary>
    public static string GetUtcWeekStartDate(DateTime utcNow)
    {
        var date = utcNow.Date;
        var daysSinceMonday = ((int)date.DayOfWeek + 6) % 7;
        return date.AddDays(-daysSinceMonday).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
