/*
 * Runs the config editor on a dedicated STA thread with its own dispatcher, created on first use
 * and kept until pack unload. ShowModal queues the editor's creation and modal dialog on that
 * thread, then holds Revit's thread in a nested dispatcher frame. Revit's thread therefore keeps
 * processing work, including gateway jobs, until the dialog ends. Once the frame exits, the
 * gateway is closed and any failure from the editor thread is rethrown on the caller's thread.
 * RunWhenIdle and ShutDownForPackUnload share the same dispatcher field under one lock.
 */
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// The editor's own UI thread. The window runs there, modal over Revit, while Revit's thread keeps
/// pumping so the editor's <see cref="RevitGateway"/> work can run on it.
/// </summary>
internal static class ConfigEditorThread
{
    private static readonly object Gate = new();
    private static Dispatcher? _dispatcher;

    public static void ShowModal(IntPtr owner, RevitGateway gateway, Func<(Window Window, ConfigEditorViewModel ViewModel)> create)
    {
        if (gateway is null) throw new ArgumentNullException(nameof(gateway));
        if (create is null) throw new ArgumentNullException(nameof(create));

        // The frame and captured failure are shared with the queued action, which runs on the
        // editor thread.
        var frame = new DispatcherFrame();
        ExceptionDispatchInfo? failure = null;
        EnsureDispatcher().BeginInvoke(new Action(() =>
        {
            try
            {
                var window = create().Window;
                RevitDialogHelper.ShowDialogWithOwner(window, owner, RevitWindowChrome.BlockingDialog);
            }
            catch (Exception ex)
            {
                // The exception is captured rather than thrown, because a throw on the editor
                // thread would not reach the caller; Throw below restores its original stack.
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // The finally clause ends the nested frame whatever happens, so PushFrame always
                // returns, even if create or the dialog fails.
                frame.Continue = false;
            }
        }));

        // Revit's thread pumps here until the editor closes; gateway jobs run in this loop.
        Dispatcher.PushFrame(frame);
        // The gateway is closed before the failure is rethrown, so it is closed on both paths.
        gateway.Close();
        failure?.Throw();
    }

    /// <summary>Runs each action on the editor thread once it is idle; a failing action is logged.</summary>
    public static void RunWhenIdle(params Action[] actions)
    {
        var dispatcher = EnsureDispatcher();
        foreach (var action in actions)
        {
            // Each action is queued separately at ApplicationIdle, so it waits for the editor
            // thread to be idle, and one failure does not stop the others.
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    Logger.Warn($"Configure Auto-Tag: idle preparation failed: {ex.Message}");
                }
            }));
        }
    }

    public static void ShutDownForPackUnload()
    {
        Dispatcher? dispatcher;
        lock (Gate)
        {
            // The field is cleared under the lock, so a later EnsureDispatcher builds a new thread
            // instead of reusing one that is shutting down.
            dispatcher = _dispatcher;
            _dispatcher = null;
        }

        if (dispatcher is null) return;
        dispatcher.InvokeShutdown();
        // The join waits at most five seconds; the thread is a background thread, so one still
        // running does not keep the process alive.
        dispatcher.Thread.Join(TimeSpan.FromSeconds(5));
    }

    private static Dispatcher EnsureDispatcher()
    {
        lock (Gate)
        {
            if (_dispatcher is not null) return _dispatcher;

            using var ready = new ManualResetEventSlim();
            Dispatcher? created = null;
            var thread = new Thread(() =>
            {
                // The dispatcher is captured on the new thread itself, because CurrentDispatcher
                // belongs to the calling thread.
                created = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            })
            {
                Name = "Galvoto Configure Auto-Tag",
                IsBackground = true
            };
            // WPF windows need an STA thread, so the apartment is set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waiting here means the dispatcher is assigned before any caller can queue work on
            // it.
            ready.Wait();
            _dispatcher = created!;
            return _dispatcher;
        }
    }
}
