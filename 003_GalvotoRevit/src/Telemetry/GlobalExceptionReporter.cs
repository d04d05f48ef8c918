/*
 * Forwards process-wide unhandled exceptions, unobserved task exceptions and, when a WPF
 * Application is current, dispatcher unhandled exceptions to the telemetry reporter, each tagged
 * with a severity and source name. Install and Dispose share an interlocked flag, so repeated
 * calls are no-ops and handlers are attached at most once. Reporting swallows its own failures, so
 * a telemetry problem cannot replace the exception being reported.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Telemetry;

public sealed class GlobalExceptionReporter : IDisposable
{
    private readonly RevitTelemetryReporter _telemetryReporter;
    /// <summary>The WPF Application subscribed to, kept as object so the class loads where WPF is absent.</summary>
    private object? _subscribedApplication;
    /// <summary>
    /// 1 while handlers are attached and 0 otherwise; it is swapped atomically so concurrent
    /// Install and Dispose calls cannot double-subscribe or double-unsubscribe.
    /// </summary>
    private int _installed;

    public GlobalExceptionReporter(RevitTelemetryReporter telemetryReporter)
    {
        _telemetryReporter = telemetryReporter ?? throw new ArgumentNullException(nameof(telemetryReporter));
    }

    public void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        try
        {
            // WPF access sits in a separate non-inlined method, so a missing WPF assembly fails
            // when that method is compiled and is caught here, instead of breaking Install itself.
            _subscribedApplication = SubscribeDispatcher();
        }
        catch (Exception ex) when (ex is FileNotFoundException or TypeLoadException)
        {
            // No WPF in this runtime, so no WPF Application either.
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private object? SubscribeDispatcher()
    {
        // Application.Current is null when no WPF Application exists; nothing is subscribed then,
        // and the stored null makes Dispose skip unsubscribing.
        var application = Application.Current;
        if (application is not null)
        {
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        return application;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _installed, 0) == 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

        if (_subscribedApplication is not null)
        {
            UnsubscribeDispatcher();
            _subscribedApplication = null;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UnsubscribeDispatcher()
    {
        ((Application)_subscribedApplication!).DispatcherUnhandledException -= OnDispatcherUnhandledException;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object; a thrown value that is not an Exception is ignored.
        if (e.ExceptionObject is not Exception exception)
        {
            return;
        }

        Report("fatal", exception, "Global.UnhandledException", e.IsTerminating);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        var exception = e.Exception;
        Report("error", exception, "Global.UnobservedTaskException", false);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // e.Handled is left unchanged, so WPF still treats the exception as unhandled after it is
        // reported.
        Report("error", e.Exception, "Global.DispatcherUnhandledException", false);
    }

    private void Report(string severity, Exception exception, string source, bool isTerminating)
    {
        try
        {
            // The failure goes to the trail before the remote call, so it is recorded locally even
            // if telemetry throws; pipelineStage and source carry the same value.
            Trail.Fail(source, exception);
            var context = new Dictionary<string, object?>
            {
                ["pipelineStage"] = source,
                ["source"] = source,
                ["isTerminating"] = isTerminating
            };
            _telemetryReporter.RecordError(severity, exception, context);
        }
        catch (Exception)
        {
            // Telemetry must never mask the original failure or disrupt add-in shutdown.
        }
    }
}
