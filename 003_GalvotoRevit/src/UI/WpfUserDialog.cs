/*
 * Shows a warning message box for a failure, running on the application's dispatcher thread when
 * one exists. The owner is, in order: the active visible application window; else the first
 * visible one; else an invisible 1×1 bridge window owned by the Revit handle from
 * `DialogOwner.Current`; else none. Blank messages are ignored, and any exception during display
 * is swallowed.
 */
using System.Windows;
using System.Windows.Interop;
using WpfMessageBox = System.Windows.MessageBox;

namespace Galvoto.Revit.UI;

/// <summary>
/// Modal error dialogs parented to a visible add-in window or, failing that,
/// to the Revit main window.
/// </summary>
internal static class WpfUserDialog
{
    private const string DefaultTitle = "Galvoto";
    /// <summary>
    /// Shows a modal error dialog on the UI thread.
    /// </summary>
    public static void ShowError(string message, string? title = null)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        // A blank title falls back to "Galvoto".
        var dialogTitle = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title.Trim();
        var body = message.Trim();
        try
        {
            // Without a WPF `Application` there is no dispatcher to marshal to, so the box is
            // shown on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                ShowCore(dialogTitle, body);
                return;
            }
            if (dispatcher.CheckAccess())
            {
                ShowCore(dialogTitle, body);
                return;
            }
            // `Invoke` is synchronous, so an off-thread caller blocks until the user closes the
            // box.
            dispatcher.Invoke(
                () => ShowCore(dialogTitle, body),
                System.Windows.Threading.DispatcherPriority.Send);
        }
        catch (Exception)
        {
            // Last-resort path: a presenter that throws must not take the caller down with it.
        }
    }

    private static void ShowCore(string title, string message)
    {
        var owner = FindBestPackOwnerWindow();
        if (owner != null)
        {
            WpfMessageBox.Show(
                owner,
                message,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var revitHandle = DialogOwner.Current;
        if (revitHandle != IntPtr.Zero)
        {
            // The bridge is closed in `finally` even if showing the box throws, and errors while
            // closing it are ignored.
            Window? bridge = null;
            try
            {
                bridge = CreateRevitOwnedBridge(revitHandle);
                WpfMessageBox.Show(
                    bridge,
                    message,
                    title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                if (bridge != null)
                {
                    try
                    {
                        bridge.Close();
                    }
                    catch
                    {
                    }
                }
            }
            return;
        }

        WpfMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static Window? FindBestPackOwnerWindow()
    {
        var app = Application.Current;
        if (app == null)
        {
            return null;
        }

        Window? fallback = null;
        foreach (Window window in app.Windows)
        {
            if (!window.IsVisible)
            {
                continue;
            }

            // Skips borderless windows of 1×1 or smaller, the same shape as the bridge below, so a
            // leftover bridge is never chosen as owner.
            if (window.Width <= 1 && window.Height <= 1 && window.WindowStyle == WindowStyle.None)
            {
                continue;
            }

            if (window.IsActive)
            {
                return window;
            }

            // If no window is active, the first visible candidate in `app.Windows` order is used.
            fallback ??= window;
        }

        return fallback;
    }

    private static Window CreateRevitOwnedBridge(IntPtr revitWindowHandle)
    {
        // Invisible, transparent, not activated and kept out of the taskbar. It exists only to
        // give the message box a WPF owner tied to Revit's window.
        var bridge = new Window
        {
            Title = DefaultTitle,
            Width = 1,
            Height = 1,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            AllowsTransparency = true,
            Opacity = 0,
            Background = System.Windows.Media.Brushes.Transparent,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = 0,
            Top = 0,
        };

        var interop = new WindowInteropHelper(bridge);
        interop.Owner = revitWindowHandle;
        // Shown so the bridge gets a window handle that the message box can use as its owner.
        bridge.Show();
        return bridge;
    }
}
