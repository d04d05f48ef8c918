using System.Runtime.InteropServices;

namespace Galvoto.Revit.UI;

/// <summary>
/// Removes a window's native minimize box and recognises the minimize system command.
/// </summary>
internal static class NativeWindowMinimizeBox
{
    private const int GwlStyle = -16;
    private const int WsMinimizeBox = 0x00020000;
    private const int ScMinimize = 0xF020;
    // The low four bits of SC_* values are used by the system.
    private const long SysCommandMask = 0xFFF0;

    public static bool TryDisable(IntPtr handle)
    {
        if (handle == IntPtr.Zero)
            return false;

        try
        {
            var style = GetWindowLong(handle, GwlStyle);
            if ((style & WsMinimizeBox) == 0)
                return true;

            SetWindowLong(handle, GwlStyle, style & ~WsMinimizeBox);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static bool IsMinimizeSystemCommand(IntPtr wParam) => (wParam.ToInt64() & SysCommandMask) == ScMinimize;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
