/*
 * Sets up Galvoto WPF windows as Revit-owned dialogs with one of two chrome policies. `SetOwner`
 * assigns the owner handle and centring, applies the chrome, and for blocking dialogs starts the
 * owner-disable deferral. `BlockingDialog` hides the taskbar entry, hides the title-bar minimize
 * button, swallows minimize system commands and restores any minimized state. `ParkablePanel`
 * shows the taskbar entry and the minimize button. Policy work that needs a window handle or a
 * visual tree runs at once if the handle exists, otherwise from one-shot `SourceInitialized` and
 * `Loaded` handlers.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI;

/// <summary>
/// Standard setup for Revit WPF dialogs: Revit's main window is the owner and the
/// window chrome follows the requested kind.
/// </summary>
internal static class RevitDialogHelper
{
    /// <summary>
    /// Windows system-command message, inspected by the blocking-dialog hook to catch minimize
    /// requests.
    /// </summary>
    private const int WmSysCommand = 0x0112;

    /// <summary>
    /// Shows a Galvoto window as a Revit-owned modal dialog.
    /// </summary>
    public static bool? ShowDialogWithOwner(
        Window dialog,
        IntPtr revitWindowHandle,
        RevitWindowChrome chrome)
    {
        SetOwner(dialog, revitWindowHandle, chrome);
        return dialog.ShowDialog();
    }

    /// <summary>
    /// Configures a Galvoto window created by another flow before the caller invokes
    /// <see cref="Window.Show"/>. Use this when the caller needs the Window instance
    /// but still needs kind-based chrome.
    /// </summary>
    public static void SetOwner(
        Window dialog,
        IntPtr revitWindowHandle,
        RevitWindowChrome chrome)
    {
        if (dialog == null)
        {
            throw new ArgumentNullException(nameof(dialog));
        }

        // A zero result means no owner is set and the window centres on the screen instead of on
        // Revit.
        var ownerHandle = DialogOwner.ForThisThread(
            revitWindowHandle,
            dialog.GetType().Name);
        if (ownerHandle != IntPtr.Zero)
        {
            var interop = new WindowInteropHelper(dialog);
            interop.Owner = ownerHandle;
        }

        dialog.WindowStartupLocation = ownerHandle != IntPtr.Zero
            ? WindowStartupLocation.CenterOwner
            : WindowStartupLocation.CenterScreen;

        ApplyChrome(dialog, chrome);
        GpuRendering.ScheduleFirstFrameRepaint(dialog);
        if (chrome == RevitWindowChrome.BlockingDialog)
        {
            // Must come before the window is shown, because the deferral does nothing once the
            // window has a handle.
            OwnerDisableDeferral.HoldUntilFirstFrame(dialog);
        }
    }

    /// <summary>
    /// Applies Revit window kind policy before/while the dialog is visible.
    /// </summary>
    public static void ApplyChrome(Window dialog, RevitWindowChrome chrome)
    {
        if (dialog == null)
        {
            throw new ArgumentNullException(nameof(dialog));
        }

        // Every handler of both policies is removed first. Repeated calls therefore never stack
        // handlers, and switching policy leaves nothing of the old one behind.
        dialog.StateChanged -= OnBlockingDialogStateChanged;
        dialog.Closed -= OnBlockingDialogClosed;
        DetachBlockingDialogMinimizeHook(dialog);
        dialog.SourceInitialized -= OnBlockingDialogSourceInitialized;
        dialog.SourceInitialized -= OnParkablePanelSourceInitialized;
        dialog.Loaded -= OnBlockingDialogLoaded;
        dialog.Loaded -= OnParkablePanelLoaded;

        switch (chrome)
        {
            case RevitWindowChrome.BlockingDialog:
                dialog.ShowInTaskbar = false;
                dialog.SourceInitialized += OnBlockingDialogSourceInitialized;
                dialog.Loaded += OnBlockingDialogLoaded;
                dialog.StateChanged += OnBlockingDialogStateChanged;
                // An existing handle means `SourceInitialized` has already fired and will not fire
                // again, so the native policy and title-bar change are applied now.
                if (new WindowInteropHelper(dialog).Handle != IntPtr.Zero)
                {
                    ApplyBlockingDialogNativePolicy(dialog);
                    TryApplyTemplate(dialog);
                    TrySetWindowTitleBarMinimizeVisible(dialog, showMinimize: false);
                }
                return;
            case RevitWindowChrome.ParkablePanel:
                dialog.ShowInTaskbar = true;
                dialog.SourceInitialized += OnParkablePanelSourceInitialized;
                dialog.Loaded += OnParkablePanelLoaded;
                return;
            default:
                throw new ArgumentOutOfRangeException(
                    nameof(chrome),
                    chrome,
                    "Unknown Revit window chrome policy.");
        }
    }

    /// <summary>
    /// One-shot: it unsubscribes itself. It then applies the native minimize policy and the
    /// template before searching the visual tree for the title bar.
    /// </summary>
    private static void OnBlockingDialogSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.SourceInitialized -= OnBlockingDialogSourceInitialized;
        ApplyBlockingDialogNativePolicy(window);
        // The template is applied first so the title bar can already be in the visual tree when it
        // is searched for.
        TryApplyTemplate(window);
        TrySetWindowTitleBarMinimizeVisible(window, showMinimize: false);
    }

    private static void OnParkablePanelSourceInitialized(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.SourceInitialized -= OnParkablePanelSourceInitialized;
        TryApplyTemplate(window);
        TrySetWindowTitleBarMinimizeVisible(window, showMinimize: true);
    }

    /// <summary>
    /// Repeats the title-bar change once on `Loaded`, in case the `TitleBar` was not yet in the
    /// tree at `SourceInitialized`.
    /// </summary>
    private static void OnBlockingDialogLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.Loaded -= OnBlockingDialogLoaded;
        TrySetWindowTitleBarMinimizeVisible(window, showMinimize: false);
    }

    private static void OnParkablePanelLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.Loaded -= OnParkablePanelLoaded;
        TrySetWindowTitleBarMinimizeVisible(window, showMinimize: true);
    }

    /// <summary>
    /// Backstop for any minimize that gets past the native hook: the state is put straight back to
    /// `Normal`.
    /// </summary>
    private static void OnBlockingDialogStateChanged(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
    }

    private static void ApplyBlockingDialogNativePolicy(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        NativeWindowMinimizeBox.TryDisable(handle);
        AttachBlockingDialogMinimizeHook(window, handle);
    }

    /// <summary>
    /// A zero handle or a window without an `HwndSource` gets no hook.
    /// </summary>
    private static void AttachBlockingDialogMinimizeHook(Window window, IntPtr handle)
    {
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var source = HwndSource.FromHwnd(handle);
        if (source == null)
        {
            return;
        }

        try
        {
            // Remove-then-add keeps exactly one registration when this runs both from
            // `ApplyChrome` and from `SourceInitialized`; the `Closed` handler is treated the same
            // way.
            source.RemoveHook(OnBlockingDialogHwndMessage);
            source.AddHook(OnBlockingDialogHwndMessage);
            window.Closed -= OnBlockingDialogClosed;
            window.Closed += OnBlockingDialogClosed;
        }
        catch
        {
            // Native chrome should not block modal interaction.
        }
    }

    /// <summary>
    /// Unhooks the minimize filter when the dialog closes.
    /// </summary>
    private static void OnBlockingDialogClosed(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        window.Closed -= OnBlockingDialogClosed;
        DetachBlockingDialogMinimizeHook(window);
    }

    /// <summary>
    /// Also called from `ApplyChrome` before the window has a handle; a zero handle means no hook
    /// can exist yet.
    /// </summary>
    private static void DetachBlockingDialogMinimizeHook(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var source = HwndSource.FromHwnd(handle);
            source?.RemoveHook(OnBlockingDialogHwndMessage);
        }
        catch
        {
            // Dialog may already be closed or disposed.
        }
    }

    private static IntPtr OnBlockingDialogHwndMessage(
        IntPtr hwnd,
        int msg,
        IntPtr wParam,
        IntPtr lParam,
        ref bool handled)
    {
        // Marking a minimize system command handled stops its default processing, so the window
        // does not minimize; every other message passes through unhandled.
        if (msg == WmSysCommand &&
            NativeWindowMinimizeBox.IsMinimizeSystemCommand(wParam))
        {
            handled = true;
            return IntPtr.Zero;
        }

        return IntPtr.Zero;
    }

    private static void TryApplyTemplate(Window window)
    {
        try
        {
            window.ApplyTemplate();
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    private static void TrySetWindowTitleBarMinimizeVisible(Window window, bool showMinimize)
    {
        TrySetFirstChromeTitleBarMinimize(window, window, showMinimize);
    }

    /// <summary>
    /// Depth-first search for the first `Wpf.Ui` `TitleBar`. Windows nested in the tree, other than
    /// the root, are skipped so their title bars stay untouched. Returns true at the first match,
    /// which ends the search; false means no title bar was found and nothing changed.
    /// </summary>
    private static bool TrySetFirstChromeTitleBarMinimize(
        Window ownerWindow,
        DependencyObject root,
        bool showMinimize)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is Window childWindow && childWindow != ownerWindow)
            {
                continue;
            }

            if (child is global::Wpf.Ui.Controls.TitleBar titleBar)
            {
                if (titleBar.ShowMinimize != showMinimize)
                {
                    titleBar.ShowMinimize = showMinimize;
                }
                return true;
            }

            if (TrySetFirstChromeTitleBarMinimize(ownerWindow, child, showMinimize))
            {
                return true;
            }
        }

        return false;
    }
}
