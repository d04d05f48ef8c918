/*
 * Lets a modal dialog get its first frame on screen before the thread's other WPF windows react to
 * being disabled. Before the dialog has a window handle, `HoldUntilFirstFrame` hooks every
 * visible, enabled top-level WPF window of the current thread. While the hold is active, each hook
 * marks the disable notification (`WM_ENABLE` with a zero `wParam`) as handled and records the
 * window. When the dialog first renders, closes or two seconds pass, whichever comes first,
 * `Release` removes the hooks. It then sends the disable notification again to each recorded
 * window that is still disabled.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI;

internal static class OwnerDisableDeferral
{
    private const int WmEnable = 0x000A;
    /// <summary>
    /// Upper bound on the hold, used when the dialog neither renders nor closes in time.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Keyed weakly on the dialog, so an entry does not keep a closed dialog alive and each dialog
    /// gets at most one hold.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Hold> Holds = new();
    public static void HoldUntilFirstFrame(Window dialog)
    {
        if (dialog == null)
        {
            throw new ArgumentNullException(nameof(dialog));
        }
        // Once the dialog has a handle it is already shown or being shown, so it is too late to
        // hook anything; callers must run this before `Show`/`ShowDialog`.
        if (new WindowInteropHelper(dialog).Handle != IntPtr.Zero)
        {
            return;
        }
        // A second call for the same dialog is ignored, so hooks and handlers are never doubled.
        if (Holds.TryGetValue(dialog, out _))
        {
            return;
        }
        var hold = new Hold(dialog);
        Holds.Add(dialog, hold);
        hold.Start();
    }
    private sealed class Hold
    {
        private readonly Window _dialog;
        /// <summary>
        /// The delegate is created once and kept, so `RemoveHook` in `Release` receives the same
        /// instance that `AddHook` registered.
        /// </summary>
        private readonly HwndSourceHook _hook;
        private readonly List<HwndSource> _sources = new();
        private readonly List<IntPtr> _held = new();
        private DispatcherTimer? _limit;
        private bool _released;
        public Hold(Window dialog)
        {
            _dialog = dialog;
            _hook = OnOwnerMessage;
        }
        public void Start()
        {
            NativeMethods.EnumThreadWindows(
                NativeMethods.GetCurrentThreadId(),
                AddSource,
                IntPtr.Zero);
            // With no eligible window nothing is hooked, no handler or timer is set up, and the
            // hold stays in the table, so later calls for this dialog still return early.
            if (_sources.Count == 0)
            {
                return;
            }
            _dialog.ContentRendered += OnHeldDialogRendered;
            _dialog.Closed += OnHeldDialogClosed;
            // Ticks on the dialog's dispatcher at Background priority; `Release` stops it, so it
            // fires at most once.
            _limit = new DispatcherTimer(
                Limit,
                DispatcherPriority.Background,
                OnHoldLimitReached,
                _dialog.Dispatcher);
            _limit.Start();
        }
        private bool AddSource(IntPtr handle, IntPtr parameter)
        {
            // Returning true keeps the enumeration going, so skipped windows do not stop the
            // search.
            if (!NativeMethods.IsWindowVisible(handle) ||
                !NativeMethods.IsWindowEnabled(handle))
            {
                return true;
            }
            // Windows not hosted by WPF have no `HwndSource` and are left alone.
            var source = HwndSource.FromHwnd(handle);
            if (source == null || source.IsDisposed)
            {
                return true;
            }
            source.AddHook(_hook);
            _sources.Add(source);
            return true;
        }
        private IntPtr OnOwnerMessage(
            IntPtr hwnd,
            int msg,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            // Only the disable form of the notification is held back, and only until `Release`
            // sets `_released`.
            if (msg == WmEnable &&
                wParam == IntPtr.Zero &&
                !_released)
            {
                handled = true;
                // A window that is disabled more than once is recorded once, so it is replayed
                // once.
                if (!_held.Contains(hwnd))
                {
                    _held.Add(hwnd);
                }
            }
            return IntPtr.Zero;
        }
        private void OnHeldDialogRendered(object? sender, EventArgs e)
        {
            SafeCallback.Run("OwnerDisableDeferral.Rendered", Release);
        }
        private void OnHeldDialogClosed(object? sender, EventArgs e)
        {
            SafeCallback.Run("OwnerDisableDeferral.Closed", Release);
        }
        private void OnHoldLimitReached(object? sender, EventArgs e)
        {
            SafeCallback.Run("OwnerDisableDeferral.Limit", Release);
        }
        /// <summary>
        /// Reached from render, close or timeout; the guard makes every call after the first a
        /// no-op.
        /// </summary>
        private void Release()
        {
            if (_released)
            {
                return;
            }
            // Set first, so a notification arriving during teardown is no longer swallowed.
            _released = true;
            _limit?.Stop();
            _dialog.ContentRendered -= OnHeldDialogRendered;
            _dialog.Closed -= OnHeldDialogClosed;
            foreach (var source in _sources)
            {
                if (!source.IsDisposed)
                {
                    source.RemoveHook(_hook);
                }
            }
            foreach (var window in _held)
            {
                // A window that was destroyed or enabled again meanwhile needs no replay; one that
                // is still disabled gets the notification again now that the hook is gone.
                if (!NativeMethods.IsWindow(window) ||
                    NativeMethods.IsWindowEnabled(window))
                {
                    continue;
                }
                NativeMethods.SendMessage(
                    window,
                    WmEnable,
                    IntPtr.Zero,
                    IntPtr.Zero);
            }
        }
    }
    private static class NativeMethods
    {
        public delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(
            uint threadId,
            EnumWindowsProc callback,
            IntPtr parameter);
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")]
        public static extern bool IsWindowEnabled(IntPtr window);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(
            IntPtr window,
            int message,
            IntPtr wParam,
            IntPtr lParam);
    }
}
