using System.Windows;

namespace Galvoto.Revit.UI.Chat;

/// <summary>Opens the Messages window over Revit; one window at a time.</summary>
internal static partial class ChatWindowLauncher
{
    private static Window? _window;

    public static void CloseForUnload()
    {
        var window = _window;
        _window = null;
        if (window is null) return;

        if (window.Dispatcher.CheckAccess())
            window.Close();
        else
            window.Dispatcher.Invoke(window.Close);
    }
}
