using System.Windows.Threading;

namespace Galvoto.Revit.UI.Progress;

internal static partial class ProgressWindowThread
{
    /// <summary>Runs the function on the progress thread, starting that thread on first use.</summary>
    public static T Invoke<T>(Func<T> function) => EnsureDispatcher().Invoke(function);

    /// <summary>Queues the action on the progress thread when it is running; otherwise does nothing.</summary>
    public static void Post(Action action)
    {
        Dispatcher? dispatcher;
        lock (Gate)
        {
            dispatcher = _dispatcher;
        }

        if (dispatcher is { HasShutdownStarted: false })
            dispatcher.BeginInvoke(action);
    }

    private static Dispatcher EnsureDispatcher()
    {
        lock (Gate)
        {
            if (_dispatcher is { HasShutdownStarted: false } running)
                return running;

            Dispatcher? created = null;
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                created = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            })
            {
                IsBackground = true,
                Name = "Galvoto progress",
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return _dispatcher = created!;
        }
    }
}
