/*
 * Runs the modal window for an EMZ session while a local server talks to the browser. A 200 ms
 * timer shows the server's connection state. AcceptCommit, which can be called from another
 * thread, moves onto the dispatcher, stores the plan, closes the window with DialogResult true,
 * and waits until Complete supplies the response. RequestCancel closes with false. Results that
 * arrive before Loaded are held in _pendingDialogResult and applied on load.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Modal window shown while the browser playground session runs; accepting or cancelling
/// in the browser closes it.
/// </summary>
public partial class EmzSessionWindow
{
    /// <summary>
    /// Started on Loaded and stopped on commit or close.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Set only when a commit is accepted; Complete resolves it.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<EmzCommitResponse>? _response;
    /// <summary>
    /// True once the window has closed, so later commits are answered as cancelled.
    /// </summary>
    private bool _ended;

    internal EmzLocalServer? Server { get; set; }
    /// <summary>
    /// Read by the caller after the dialog returns true.
    /// </summary>
    internal EmzCommitPlan? Plan { get; private set; }

    public EmzSessionWindow(string viewName, bool launchBrowser = true)
    {
        InitializeComponent();
        Galvoto.Revit.UI.WindowBranding.Apply(this, AppTitleBar);
        ViewNameText.Text = viewName;
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _statusTimer.Tick += (_, _) =>
            StatusText.Text = Server?.IsConnected is true ? "Connected" : "Waiting for browser";
        // A held result closes the window immediately and skips opening the browser.
        Loaded += (_, _) =>
        {
            _statusTimer.Start();
            // An OK that landed while this window was still appearing could not close it then.
            if (_pendingDialogResult is { } pending)
            {
                DialogResult = pending;
                return;
            }
            if (launchBrowser) LaunchBrowser();
        };
        Closed += (_, _) =>
        {
            _ended = true;
            _statusTimer.Stop();
        };
    }

    // DialogResult can only be set once the window is loaded, so a result that arrives
    // earlier is held until then.
    private bool? _pendingDialogResult;

    internal async System.Threading.Tasks.Task<EmzCommitResponse> AcceptCommit(EmzCommitPlan plan)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the thread
        // that calls Complete.
        var response = new System.Threading.Tasks.TaskCompletionSource<EmzCommitResponse>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        await Dispatcher.InvokeAsync(() =>
        {
            if (_ended)
            {
                response.SetResult(new EmzCommitResponse(
                    false, 0, 0, 0, 0,
                    "The EMZ session was cancelled."));
                return;
            }
            _response = response;
            Plan = plan;
            _statusTimer.Stop();
            StatusText.Text = "Applying tags in Revit";
            // The caller awaits the returned task until Complete is called with the outcome of
            // applying the tags.
            CloseWith(result: true);
        }).Task.ConfigureAwait(false);
        return await response.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// No-op if no commit was accepted; TrySetResult ignores any second response.
    /// </summary>
    internal void Complete(EmzCommitResponse response) => _response?.TrySetResult(response);

    /// <summary>
    /// Safe to call from any thread, since the close is queued on the dispatcher.
    /// </summary>
    internal void RequestCancel() => Dispatcher.BeginInvoke(() =>
    {
        if (!_ended) CloseWith(result: false);
    });

    private void CloseWith(bool result)
    {
        // ??= keeps the first early result, so a later cancel cannot override an earlier accept.
        if (IsLoaded) DialogResult = result;
        else _pendingDialogResult ??= result;
    }

    private void OpenPlayground(object sender, RoutedEventArgs e) => LaunchBrowser();

    private void LaunchBrowser()
    {
        // Every launch adds a fresh open token to the playground address.
        if (Server is not { } server) return;
        try
        {
            // A new GUID token is added as a query parameter on each launch.
            var psi = new ProcessStartInfo(server.PlaygroundUri.AbsoluteUri + "&open=" + Guid.NewGuid().ToString("N"))
            {
                UseShellExecute = true,
            };
            // The returned process handle, if any, is disposed at once.
            Process.Start(psi)?.Dispose();
            BrowserError.Visibility = Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            Logger.Error($"EMZ could not launch the browser: {exception.Message}");
            // Shows the error element, and the OpenPlayground button lets the user retry.
            BrowserError.Visibility = Visibility.Visible;
        }
    }
}
