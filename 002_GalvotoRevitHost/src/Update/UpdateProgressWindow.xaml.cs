/*
 * Code-behind for a progress window shown while an update runs. Callers push UpdateProgress
 * reports into it, and it raises CancelRequested when the user clicks Cancel or tries to close it.
 * Once a report with the Installing phase arrives, cancelling and user-initiated closing stay
 * blocked for the rest of the window's life. Minimizing is blocked through the native handle once
 * that handle exists, and the message hook is removed again on close. Code that closes the window
 * must call MarkClosedByCode first, otherwise the close is cancelled.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;
using Galvoto.Revit.UI;

namespace Galvoto.Revit.Host.Update;

internal sealed partial class UpdateProgressWindow : FluentWindow
{
    /// <summary>
    /// Set by MarkClosedByCode, and lets OnWindowClosing allow the close without treating it as a
    /// cancel.
    /// </summary>
    private bool _closedByCode;

    // Native minimize removed. Primary guard: the [−] button is removed from
    // the window style (GWL_STYLE & ~WS_MINIMIZEBOX) and SysCommand(SC_MINIMIZE)
    // is intercepted (WM_SYSCOMMAND hook). Secondary guard: if any residual
    // path still sets WindowState=Minimized, OnWindowStateChanged() restores it.
    private const int WmSysCommand = 0x0112;
    private const int ScMinimize = 0xF020; // native SC_MINIMIZE (61472)
    /// <summary>
    /// Windows uses the low four bits of a WM_SYSCOMMAND wParam internally, so they are masked off
    /// before comparing with SC_MINIMIZE.
    /// </summary>
    private const long SysCommandMask = 0xFFF0L;

    public event Action? CancelRequested;

    public void MarkClosedByCode() => _closedByCode = true;

    /// <summary>
    /// Starts as true and is only ever set to false, in UpdateProgress when the Installing phase
    /// arrives.
    /// </summary>
    private bool _cancelable = true;

    public UpdateProgressWindow()
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        Closing += OnWindowClosing;
        SourceInitialized += OnSourceInitialized;
        Closed += OnWindowClosed;
        StateChanged += OnWindowStateChanged;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // Run once per window instance.
        SourceInitialized -= OnSourceInitialized;
        // SourceInitialized fires after the native window exists, so the handle is normally set
        // here. A zero handle skips both the style change and the hook.
        var hwnd = new WindowInteropHelper(this).Handle;
        TryDisableNativeMinimizeBox(hwnd);

        if (hwnd != IntPtr.Zero)
        {
            var hwndSource = HwndSource.FromHwnd(hwnd);
            if (hwndSource is not null)
            {
                try
                {
                    // Removing the hook first ensures it is registered only once, even if this
                    // code is reached again.
                    hwndSource.RemoveHook(OnHwndMessage);
                    hwndSource.AddHook(OnHwndMessage);
                }
                catch
                {
                    // Ignore — a missing hook still leaves the other two
                    // defences (style bit + StateChanged) active.
                }
            }
        }
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Setting Normal here undoes a minimize that arrives by any path the other guards missed.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
    }

    private IntPtr OnHwndMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only minimize commands are swallowed. Every other message returns zero with handled left
        // false, so normal processing continues.
        if (msg == WmSysCommand && (wParam.ToInt64() & SysCommandMask) == ScMinimize)
        {
            handled = true;
            return IntPtr.Zero;
        }

        return IntPtr.Zero;
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Unsubscribes so that this cleanup runs only once.
        Closed -= OnWindowClosed;
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var hwndSource = HwndSource.FromHwnd(hwnd);
                if (hwndSource is not null)
                    hwndSource.RemoveHook(OnHwndMessage);
            }
        }
        catch
        {
            // Hook cleanup is best-effort — window is about to be destroyed.
        }
    }

    /// <summary>
    /// Returns false when the handle is zero or a Win32 call reports an error. Returns true when
    /// the minimize bit is cleared, already absent, or the style reads as zero.
    /// </summary>
    private static bool TryDisableNativeMinimizeBox(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return false;

        // Clear the thread error so a legitimate zero return is not
        // mistaken for failure.
        NativeMethods.SetLastError(0);
        var style = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE);
        if (style == 0)
        {
            if (Marshal.GetLastWin32Error() != 0)
                return false;

            // A successful zero is possible in the unlikely case GWL_STYLE is
            // zero. Since minimize was removed from the update progress UI,
            // treat zero as already-applied.
            return true;
        }

        // For example, a style with 0x00020000 set has that bit cleared. If the bit was already
        // clear, nothing is written back.
        var updatedStyle = style & ~NativeMethods.WS_MINIMIZEBOX;
        if (updatedStyle == style)
            return true;

        NativeMethods.SetLastError(0);
        // SetWindowLong returns the previous style, so a zero return means failure only when the
        // last error is nonzero.
        if (NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_STYLE, updatedStyle) == 0)
        {
            if (Marshal.GetLastWin32Error() != 0)
                return false;
        }

        return true;
    }

    private static class NativeMethods
    {
        public const int GWL_STYLE = -16;
        public const int WS_MINIMIZEBOX = 0x00020000;

        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        public static extern void SetLastError(int dwErrCode);
        /// <summary>
        /// In a 64-bit process the Ptr entry points are used and the result is cut to int, since
        /// window styles fit in 32 bits.
        /// </summary>
        public static int GetWindowLong(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size == 8
                ? (int)GetWindowLongPtr64(hWnd, nIndex)
                : GetWindowLong32(hWnd, nIndex);
        }

        public static int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong)
        {
            return IntPtr.Size == 8
                ? (int)SetWindowLongPtr64(hWnd, nIndex, new IntPtr(dwNewLong))
                : SetWindowLong32(hWnd, nIndex, dwNewLong);
        }

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    }

    /// <summary>
    /// A null percentage switches the bar to indeterminate, and the label shows the message as
    /// given.
    /// </summary>
    public void UpdateProgress(UpdateProgress progress)
    {
        _statusLabel.Text = progress.Message;

        if (progress.PercentComplete is { } percent)
        {
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = percent;
        }
        else
        {
            _progressBar.IsIndeterminate = true;
        }

        if (progress.Phase == UpdatePhase.Installing)
        {
            // This is permanent, because nothing sets _cancelable back, so cancelling stays off
            // throughout installation.
            _cancelable = false;
            _cancelButton.IsEnabled = false;
        }
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // The button is disabled first so that repeated clicks cannot raise CancelRequested again.
        _cancelButton.IsEnabled = false;
        CancelRequested?.Invoke();
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closedByCode)
            return;

        // During installation the close is refused silently, and no cancel is raised.
        if (!_cancelable)
        {
            e.Cancel = true;
            return;
        }

        // Main-app close requests should behave like Cancel, not Close.
        e.Cancel = true;
        // The close is still cancelled here, so the window stays open, and a later close needs
        // MarkClosedByCode first.
        _cancelButton.IsEnabled = false;
        CancelRequested?.Invoke();
    }
}
