/*
 * Keeps a process-wide record of Revit's main window handle. Capture asks the application first
 * and stores any nonzero answer. Failing that, GetHandle returns the stored handle, or else reads
 * the ApplicationWindow property of the AdWindows ComponentManager by reflection and stores what
 * it finds. Zero means no handle was found, and the lock guards every read and write of the stored
 * value.
 */
using System;
using System.Reflection;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Runtime;

internal static class RevitWindowHandle
{
    private static readonly object Sync = new();
    private static IntPtr _capturedHandle;

    public static IntPtr Capture(UIApplication application)
    {
        if (application is null)
            throw new ArgumentNullException(nameof(application));

        // Any exception from MainWindowHandle is swallowed and treated like a zero handle, which
        // falls back to GetHandle.
        try
        {
            var handle = application.MainWindowHandle;
            if (handle != IntPtr.Zero)
            {
                lock (Sync)
                {
                    _capturedHandle = handle;
                }

                return handle;
            }
        }
        catch
        {
        }

        // GetHandle is called without an application here, so it does not call back into Capture.
        return GetHandle();
    }

    public static IntPtr GetHandle(UIApplication? application = null)
    {
        // When an application is given, a fresh capture is tried before the stored value.
        if (application is not null)
        {
            var handle = Capture(application);
            if (handle != IntPtr.Zero)
                return handle;
        }

        lock (Sync)
        {
            if (_capturedHandle != IntPtr.Zero)
                return _capturedHandle;
        }

        var adWindowsHandle = TryGetLoadedAdWindowsApplicationWindow();
        if (adWindowsHandle != IntPtr.Zero)
        {
            lock (Sync)
            {
                _capturedHandle = adWindowsHandle;
            }

            return adWindowsHandle;
        }

        return IntPtr.Zero;
    }

    private static IntPtr TryGetLoadedAdWindowsApplicationWindow()
    {
        try
        {
            // throwOnError is false, so if the AdWindows type cannot be loaded the type is null
            // and the null-conditional chain ends in a zero handle.
            var componentManagerType = Type.GetType("Autodesk.Windows.ComponentManager, AdWindows", false);
            var applicationWindowProperty = componentManagerType?.GetProperty(
                "ApplicationWindow",
                BindingFlags.Public | BindingFlags.Static);

            // A null property value, or one that is not an IntPtr, also yields zero.
            return applicationWindowProperty?.GetValue(null) is IntPtr handle
                ? handle
                : IntPtr.Zero;
        }
        catch
        {
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// After this, GetHandle without an application repeats the reflection lookup.
    /// </summary>
    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        lock (Sync)
        {
            _capturedHandle = IntPtr.Zero;
        }
    }
}
