using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Shared search matching, token normalisation, debounced-search, and dispatcher-yield
/// helpers used by multiple ParameterSync view models.
/// </summary>
internal static class ParameterSyncSearchHelper
{
    private const int SearchDebounceDelayMs = 250;

    /// <summary>
    /// Returns <c>true</c> when all whitespace-delimited tokens in <paramref name="searchText"/>
    /// appear (case-insensitively) in the combined non-empty fields, or when
    /// <paramref name="searchText"/> is blank.
    /// </summary>
    public static bool MatchesSearchTokens(string searchText, params string[] fields)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return true;

        // Blank fields are dropped, and underscores become spaces on both sides, so a field
        // "Wall_Type" matches the search "type wall".
        var combinedField = NormalizeSearchText(string.Join(" ", fields.Where(static field => !string.IsNullOrWhiteSpace(field))));
        // With no usable field, a non-blank search never matches.
        if (combinedField.Length == 0)
            return false;

        var searchTokens = NormalizeSearchText(searchText).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Reached when the search holds only underscores and spaces, which counts as blank.
        if (searchTokens.Length == 0)
            return true;

        foreach (var token in searchTokens)
        {
            // A token may match part of a word, so "wal" matches "Wall".
            if (!combinedField.Contains(token, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Normalises search text by replacing underscores with spaces and
    /// trimming surrounding whitespace.
    /// </summary>
    public static string NormalizeSearchText(string value)
    {
        return value.Replace('_', ' ').Trim();
    }

    /// <summary>
    /// Waits for a debounce delay then invokes <paramref name="refreshAction"/> on the
    /// dispatcher.  Swallows <see cref="OperationCanceledException"/> so callers can schedule
    /// repeated fire-and-forget searches without handling cancellation themselves.
    /// </summary>
    public static async Task DebouncedRefreshAsync(CancellationTokenSource cts, Action refreshAction)
    {
        try
        {
            await Task.Delay(SearchDebounceDelayMs, cts.Token);
            // Stops the refresh if cancellation arrives just as the delay ends.
            if (cts.IsCancellationRequested)
                return;

            // The refresh runs on the dispatcher of the thread resuming here, so it reaches the UI
            // only when started from the UI thread.
            await Dispatcher.CurrentDispatcher.InvokeAsync(refreshAction, DispatcherPriority.Background);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Yields to the dispatcher at a render-friendly priority so progress text and
    /// log entries are visible before a synchronous COM or Revit API call begins.
    /// No-ops when <see cref="Application.Current"/> is unavailable (e.g. unit tests).
    /// </summary>
    public static async Task YieldToRenderAsync()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        // The empty callback completes only after queued work at Render priority or above has run.
        await dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
    }
}
