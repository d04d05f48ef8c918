/*
 * Shows a short notice as a small topmost WPF window near the bottom-right corner of the screen's
 * work area, which closes itself after 5 seconds for success or 12 seconds for a warning. If the
 * window cannot be built or shown, the same text appears in a Revit task dialog instead. Only one
 * toast is kept at a time: ShowOrDialog closes the current one before it stores the new window in
 * the shared field. A window's Closed handler clears that field only while the field still points
 * at that same window. All WPF work sits in the non-inlined methods, which take and return plain
 * objects.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Notifications;

public enum NativeToastKind
{
    Success,
    Warning
}

/// <summary>
/// A short notice in the corner of Revit's window that closes by itself; where no such window can
/// be shown, the same text comes as a Revit dialog.
/// </summary>
public static class NativeToast
{
    private static readonly TimeSpan SuccessDuration = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan WarningDuration = TimeSpan.FromSeconds(12);

    /// <summary>The toast on screen (a WPF Window), kept as object so this class loads without WPF.</summary>
    private static object? _current;

    /// <summary>
    /// Closing first keeps at most one toast on screen. Any failure except running out of memory
    /// ends in a dialog. There, a heading is joined to the message with a blank line between them,
    /// so heading "Done" and message "3 tags" read "Done\n\n3 tags".
    /// </summary>
    public static void ShowOrDialog(IntPtr owner, string title, string message, NativeToastKind kind, string? heading = null)
    {
        try
        {
            Close();
            _current = ShowToast(owner, title, message, kind, heading);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Info($"Toast unavailable ({ex.GetType().Name}); showing a dialog.");
            TaskDialog.Show(title, string.IsNullOrWhiteSpace(heading) ? message : heading + "\n\n" + message);
        }
    }

    /// <summary>
    /// The field is cleared before the window closes. By the time the window's Closed handler runs,
    /// the field no longer names that window, so the handler leaves it alone. Calling this when no
    /// toast is shown does nothing.
    /// </summary>
    public static void Close()
    {
        var current = _current;
        _current = null;
        if (current is not null)
            CloseToast(current);
    }

    /// <summary>
    /// Because this method is never inlined, the WPF types it uses are only needed when it runs,
    /// and that happens inside ShowOrDialog's try block.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static object ShowToast(IntPtr owner, string title, string message, NativeToastKind kind, string? heading)
    {
        var text = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        if (!string.IsNullOrWhiteSpace(heading))
            text.Children.Add(new TextBlock { Text = heading, Margin = new Thickness(0, 6, 0, 0) });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        var window = new Window
        {
            Title = title,
            Content = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 3),
                BorderBrush = kind == NativeToastKind.Warning ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.SeaGreen,
                Child = text
            },
            Width = 360,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // With a nonzero owner handle, the toast is tied to that window, here the Revit main
        // window.
        if (owner != IntPtr.Zero)
            new WindowInteropHelper(window).Owner = owner;

        // The window is placed after Loaded because its height comes from SizeToContent and is
        // only known after layout. With a work area ending at x = 1920, a 360-wide toast gets Left
        // = 1920 - 360 - 16 = 1544.
        window.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - 16;
            window.Top = area.Bottom - window.ActualHeight - 16;
        };
        // The timer stops itself on its first tick, so each toast closes exactly once.
        var timer = new DispatcherTimer { Interval = kind == NativeToastKind.Warning ? WarningDuration : SuccessDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            window.Close();
        };
        // This also runs when the user closes the toast early, so the timer is stopped there too.
        // The reference check keeps an older window's late close from clearing a newer toast.
        window.Closed += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(_current, window))
                _current = null;
        };
        // ShowActivated is false, so showing the toast does not take focus from Revit. The
        // countdown starts only after the window is on screen.
        window.Show();
        timer.Start();
        return window;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseToast(object toast)
    {
        // A toast created on another thread is closed on that thread's dispatcher, because a WPF
        // window may only be touched from its own thread.
        var window = (Window)toast;
        if (window.Dispatcher.CheckAccess())
            window.Close();
        else
            window.Dispatcher.Invoke(window.Close);
    }
}
