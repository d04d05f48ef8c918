using System.Windows.Threading;

namespace Galvoto.Revit.UI.Progress;

/// <summary>
/// The UI thread that progress windows run on, so they keep painting while Revit's thread works.
/// </summary>
internal static partial class ProgressWindowThread
{
    private static readonly object Gate = new();
    private static Dispatcher? _dispatcher;

    public static void ShutDownForPackUnload()
    {
        Dispatcher? dispatcher;
        lock (Gate)
        {
            dispatcher = _dispatcher;
            _dispatcher = null;
        }

        if (dispatcher is null) return;
        dispatcher.InvokeShutdown();
        dispatcher.Thread.Join(TimeSpan.FromSeconds(5));
    }
}
