namespace Galvoto.LookupEngine.UI;

/// <summary>
/// Host-side seam for user-legible failures, shared by every pack generation. A pack installs
/// its sink when it is built and clears it before it is unloaded.
/// </summary>
public static class UserErrorPresenter
{
    private static Action<string, string?>? _showError;

    public static void Install(Action<string, string?> showError)
    {
        _showError = showError ?? throw new ArgumentNullException(nameof(showError));
    }

    public static void Clear()
    {
        _showError = null;
    }

    /// <summary>
    /// Blank messages are ignored, an uninstalled presenter does nothing, and a throwing sink
    /// does not reach the caller.
    /// </summary>
    public static void ShowError(string message, string? title = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        try
        {
            _showError?.Invoke(message.Trim(), title);
        }
        catch
        {
        }
    }
}
