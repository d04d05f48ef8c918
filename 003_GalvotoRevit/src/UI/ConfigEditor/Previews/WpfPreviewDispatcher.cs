using System;
using System.Windows.Threading;

using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor.Previews;

/// <summary>Delivers preview render results and the pulse's frame continuation
/// back onto the editor window's dispatcher.</summary>
/// <param name="dispatcher">The editor window's dispatcher.</param>
internal sealed class WpfPreviewDispatcher(Dispatcher dispatcher) :
    IPreviewDispatcher
{
    private const string Source = "ConfigEditor.ElementSetup.Previews";

    private readonly Dispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

    /// <summary>Invokes <paramref name="action"/> on the dispatcher at background
    /// priority, queued in order.</summary>
    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Background priority runs after input and rendering; posts of equal priority run in the
        // order posted.
        _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            SafeCallback.Run(Source, action));
    }

    /// <summary>Runs a single <see cref="DispatcherTimer"/> tick after the delay,
    /// then stops the timer.</summary>
    public void PostAfter(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Declared first so the tick handler can capture its own timer.
        DispatcherTimer? timer = null;
        // This constructor starts the timer at once.
        timer = new DispatcherTimer(delay, DispatcherPriority.Background, (_, _) =>
        {
            // Stopped before the action so it fires only once.
            timer!.Stop();
            SafeCallback.Run(Source, action);
        }, _dispatcher);
    }
}
