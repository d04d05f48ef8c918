/*
 * Runs Revit work on the thread that created the gateway. Jobs go into a RevitWorkQueue, and each
 * turn the queue asks for is posted to that thread's WPF dispatcher at Background priority, where
 * RunNext takes one job. Every job body runs inside a context scope for the captured command
 * context, and jobs taking 250 ms or more are logged. Close and CloseAsync pass straight through
 * to the queue.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Compute.Logging;
using Autodesk.Revit.UI;
using System.Windows.Threading;

namespace Galvoto.Revit.Runtime;

public sealed class RevitGateway
{
    private const double SlowJobMilliseconds = 250;

    private readonly Dispatcher _revitDispatcher;
    private readonly RevitCommandContext _context;
    private readonly IRevitContextScopeFactory _scopes;
    private readonly RevitWorkQueue _queue;

    public RevitGateway(RevitCommandContext context, IRevitContextScopeFactory scopes)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        // The dispatcher captured next belongs to the current thread, so building the gateway
        // elsewhere would post all work to the wrong dispatcher.
        if (!context.IsOwnerThread)
            throw new InvalidOperationException("RevitGateway must be created on Revit's thread.");
        _revitDispatcher = Dispatcher.CurrentDispatcher;
        _queue = new RevitWorkQueue(RequestTurn, RunInContext);
    }

    public Task<T> RunAsync<T>(
        string name,
        RevitWorkLane lane,
        Func<T> work,
        CancellationToken cancellationToken = default) => _queue.Enqueue(name, lane, work, cancellationToken);

    public Task RunAsync(
        string name,
        RevitWorkLane lane,
        Action work,
        CancellationToken cancellationToken = default)
    {
        if (work is null)
            throw new ArgumentNullException(nameof(work));

        // Adapts the Action to the generic queue by returning null, so the resulting task
        // completes with no meaningful value.
        return _queue.Enqueue<object?>(
            name,
            lane,
            () =>
            {
                work();
                return null;
            },
            cancellationToken);
    }

    public void Close() => _queue.Close();

    public Task CloseAsync(string name, Action lastWork) => _queue.CloseAsync(name, lastWork);

    private void RequestTurn()
    {
        // Background priority ranks below input and rendering in WPF, so those run first on
        // Revit's thread; each posted call runs at most one job.
        _revitDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(_queue.RunNext));
    }

    private void RunInContext(string name, Action body)
    {
        var stopwatch = Stopwatch.StartNew();
        // The stopwatch is read after the scope is disposed, so the logged time includes scope
        // setup and teardown.
        using (_scopes.BeginScope(_context))
            body();

        if (stopwatch.Elapsed.TotalMilliseconds >= SlowJobMilliseconds)
            Logger.Info($"[RevitGateway] {name} took {stopwatch.Elapsed.TotalMilliseconds:F0} ms on Revit's thread.");
    }
}
