using System.Runtime.InteropServices;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.UI;

/// <summary>
/// The native window that owns Galvoto dialogs: Revit's main window.
/// </summary>
internal static class DialogOwner
{
    public static IntPtr Current => RevitWindowHandle.GetHandle();

    /// <summary>
    /// The owner for a window about to be shown on the calling thread. A window on another thread
    /// (the editor's own thread) gets none, so it is centred on the screen instead.
    /// </summary>
    public static IntPtr ForThisThread(IntPtr revitWindowHandle, string windowTypeName)
    {
        var handle = revitWindowHandle != IntPtr.Zero ? revitWindowHandle : Current;
        if (handle == IntPtr.Zero)
            return IntPtr.Zero;

        if (GetWindowThreadProcessId(handle, out _) == GetCurrentThreadId())
            return handle;

        Trail.Note("DialogOwner", $"{windowTypeName} is shown without an owner: Revit's window belongs to another thread.");
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
