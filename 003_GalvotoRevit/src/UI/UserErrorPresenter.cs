namespace Galvoto.Revit.UI;

/// <summary>
/// Seam for user-legible failures.
///
/// Shell code installs this once with a sink that puts the message on screen;
/// call sites just describe what happened instead of each reinventing a
/// message box.
/// </summary>
internal static class UserErrorPresenter
{
    /// <summary>
    /// This stays null until Install is called and goes back to null on Clear. ShowError does
    /// nothing while it is null.
    /// </summary>
    private static Action<string, string?>? _showError;

    /// <summary>
    /// Installs the presenter that actually puts something on screen.
    /// </summary>
    public static void Install(Action<string, string?> showError)
    {
        // A later Install replaces the earlier sink, so the last call wins.
        _showError = showError ?? throw new ArgumentNullException(nameof(showError));
    }

    /// <summary>
    /// Clears the installed sink.
    /// </summary>
    public static void Clear()
    {
        _showError = null;
    }

    /// <summary>
    /// Tells the user an operation failed. Safe to call from any call site:
    /// blank messages are ignored, an uninstalled presenter is a no-op, and a
    /// presenter that itself throws must not take the caller down with it —
    /// this is the last-resort path, so it cannot have a last resort.
    /// </summary>
    /// <param name="message">User-legible description of what failed.</param>
    /// <param name="title">Optional window title; the sink falls back to its own.</param>
    public static void ShowError(string message, string? title = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // Any exception from the sink is swallowed. Only the message is trimmed, and the title
        // passes through as is, possibly null.
        try
        {
            _showError?.Invoke(message.Trim(), title);
        }
        catch
        {
        }
    }
}
