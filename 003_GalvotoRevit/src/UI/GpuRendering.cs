/*
 * Process-wide software rendering is reference-counted. The first Hold saves the current WPF
 * render mode and switches to SoftwareOnly, and the mode is restored only when the last
 * outstanding Release is disposed. The repaint helpers invalidate a window and its content, either
 * right away or once after the window first renders.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Galvoto.Revit.UI;

/// <summary>
/// Keeps WPF off the GPU while a Galvoto window is up (software rendering, held by count), and
/// repaints a window whose first frame came up blank.
/// </summary>
internal static class GpuRendering
{
    private static readonly object Sync = new();
    /// <summary>
    /// The count and the saved mode are guarded by Sync, which Release shares.
    /// </summary>
    private static int _holds;
    private static RenderMode _modeBeforeHold;

    public static IDisposable Hold()
    {
        lock (Sync)
        {
            // Only the first hold saves and switches the mode. For example, with two holds,
            // disposing one keeps software rendering, and disposing the second restores the saved
            // mode.
            if (_holds++ == 0)
            {
                _modeBeforeHold = RenderOptions.ProcessRenderMode;
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
        }

        // Each hold gets its own Release, which must be disposed exactly once to balance the
        // count.
        return new Release();
    }

    public static void RepaintWindowContent(Window window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));

        // The window and its content are invalidated, then layout is updated at once rather than
        // on the next pass.
        window.InvalidateVisual();
        if (window.Content is UIElement content)
        {
            content.InvalidateVisual();
            content.UpdateLayout();
        }
    }

    public static void ScheduleFirstFrameRepaint(Window window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));

        void OnContentRendered(object? sender, EventArgs e)
        {
            // The handler removes itself, so only the first ContentRendered triggers a repaint.
            window.ContentRendered -= OnContentRendered;
            RepaintWindowContent(window);
        }

        window.ContentRendered += OnContentRendered;
    }

    private sealed class Release : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so one Release can never decrement the
            // count twice.
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;

            lock (Sync)
            {
                if (--_holds == 0)
                    RenderOptions.ProcessRenderMode = _modeBeforeHold;
            }
        }
    }
}
