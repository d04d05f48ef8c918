namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Shared null-guard cancellation and debounce logic for ParameterSync view models.
/// </summary>
internal static class ParameterSyncLifecycle
{
    /// <summary>
    /// Cancels the token source at the given field reference then disposes it and
    /// nulls the field—idempotent, safe to call when the field is already null.
    /// </summary>
    public static void CancelAndDisposeCts(ref CancellationTokenSource? field)
    {
        var cts = field;
        // Clearing the field before Cancel means callbacks run by Cancel, or a second call, find
        // it null and do not dispose it again.
        field = null;
        if (cts == null)
            return;

        try { cts.Cancel(); } catch { } // already disposed — safe to ignore
        try { cts.Dispose(); } catch { } // already disposed — safe to ignore
    }

    /// <summary>
    /// Cancels the current CTS (if any), disposes it and replaces it with a fresh one.
    /// Use for debounce cancellation where the caller continues with a new token.
    /// </summary>
    public static void ReplaceDebounceCts(ref CancellationTokenSource? field)
    {
        CancelAndDisposeCts(ref field);
        // The old source is cancelled first so its pending delay stops, and callers get a token
        // that has never been cancelled.
        field = new CancellationTokenSource();
    }
}
