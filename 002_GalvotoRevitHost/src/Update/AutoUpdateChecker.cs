/*
 * Runs background update checks for the add-in and shows any result only from Revit's Idling event
 * on the main thread. Start subscribes to Idling and starts a one-day timer. The first Idling
 * triggers the startup check, and each timer tick triggers a daily check; both go through
 * RequestCheck, whose gate allows one check at a time. A finished check stores its notification
 * under _gate. A later Idling revalidates it against the live version and shows the dialog; if the
 * user accepts, it hands the UpdateInfo to UpdateCommandState and posts the Ribbon Update command.
 * Dispose cancels, stops the timer, unsubscribes and waits a bounded time for a running check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Galvoto.Revit.Host.Ribbon;

namespace Galvoto.Revit.Host.Update;

/// <summary>
/// Silent startup update check + 24h background poll.
/// Notifications are shown only on the Revit main thread via
/// <see cref="UIControlledApplication.Idling"/>.
/// </summary>
public sealed class AutoUpdateChecker : IDisposable
{
    public const string DialogTitle = "Galvoto Update Available";

    /// <summary>
    /// Used as both due time and period, so the first timer check comes one day after Start; the
    /// startup check comes from Idling instead.
    /// </summary>
    public static readonly TimeSpan DailyCheckInterval = TimeSpan.FromDays(1);

    private readonly UpdateService _updateService;
    private readonly Func<string?> _getCurrentVersion;
    private readonly UIControlledApplication _application;
    /// <summary>
    /// Null when ClickRouter cannot extract it; the dialog then offers no Update option, and
    /// TryPostUpdateCommand refuses to post.
    /// </summary>
    private readonly UIApplication? _uiApplication;

    /// <summary>
    /// Created in Start, then cancelled and disposed in Dispose; every check task runs with its
    /// token.
    /// </summary>
    private CancellationTokenSource? _lifetimeCts;
    private System.Threading.Timer? _dailyTimer;
    /// <summary>
    /// The most recently scheduled check task, read and written under _gate so DrainInFlightTask
    /// can wait on it.
    /// </summary>
    private Task? _inFlightTask;
    /// <summary>
    /// _started, _disposed and _dialogOpen are 0/1 flags changed with Interlocked, so the timer
    /// thread, the pool and the main thread agree on a single winner.
    /// </summary>
    private int _started;
    private int _disposed;
    private int _dialogOpen;
    /// <summary>Startup HTTP check must not start until at least one Idling has fired.</summary>
    private bool _startupCheckPending;
    /// <summary>
    /// Tracks whether the Idling handler is attached, so subscribe and unsubscribe each take effect
    /// once; only touched under _gate.
    /// </summary>
    private bool _idlingSubscribed;
    /// <summary>
    /// Holds at most one queued result; a later check overwrites it, and TryShowPendingNotification
    /// takes it out.
    /// </summary>
    private AutoUpdateNotification? _pendingNotification;

    /// <summary>
    /// _gate guards _startupCheckPending, _idlingSubscribed, _pendingNotification and
    /// _inFlightTask.
    /// </summary>
    private readonly object _gate = new();
    private readonly AutoUpdateInFlightGate _inFlightGate = new();

    public AutoUpdateChecker(
        UpdateService updateService,
        Func<string?> getCurrentVersion,
        UIControlledApplication application)
    {
        _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
        _getCurrentVersion = getCurrentVersion ?? throw new ArgumentNullException(nameof(getCurrentVersion));
        _application = application ?? throw new ArgumentNullException(nameof(application));
        _uiApplication = ClickRouter.GetUIApplication(application);
        if (_uiApplication is null)
        {
            DiagnosticLogger.Log(
                "AutoUpdateChecker: could not extract UIApplication; Update button in dialog will be unavailable.");
        }
    }

    /// <summary>Idempotent; call from OnStartup after the command-pack gate.</summary>
    public void Start()
    {
        // A disposed checker never restarts, and the exchange makes every Start after the first a
        // no-op, even when calls race.
        if (Volatile.Read(ref _disposed) != 0) return;
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        try
        {
            _lifetimeCts = new CancellationTokenSource();
            lock (_gate)
            {
                // The startup check is only flagged here; OnIdling requests it on the first
                // Idling.
                _startupCheckPending = true;
                SubscribeIdling_NoLock();
            }

            // Timer callbacks run on a thread-pool thread, so OnDailyTimer only requests a check
            // and never touches Revit UI.
            _dailyTimer = new System.Threading.Timer(
                OnDailyTimer,
                state: null,
                dueTime: DailyCheckInterval,
                period: DailyCheckInterval);

            DiagnosticLogger.Log("AutoUpdateChecker: started (startup Idling + 24h timer).");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateChecker.Start failed: {ex.GetType().Name}: {ex.Message}");
            // On a failed start, Dispose tears down whatever was already set up. The original
            // exception is rethrown even if that cleanup also fails.
            try
            {
                Dispose();
            }
            catch (Exception cleanupEx)
            {
                DiagnosticLogger.Log(
                    "AutoUpdateChecker.Start: cleanup after failure also failed: " +
                    $"{cleanupEx.GetType().Name}: {cleanupEx.Message}");
            }

            throw;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only the first call tears down; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            // Cancelling first tells a running check to stop before the timer is removed and the
            // drain begins.
            _lifetimeCts?.Cancel();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"AutoUpdateChecker.Dispose: cancel failed: {ex.GetType().Name}: {ex.Message}");
        }

        try
        {
            _dailyTimer?.Dispose();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateChecker.Dispose: timer dispose failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _dailyTimer = null;
        }

        lock (_gate)
        {
            // Cleared under the lock together with removing the handler, so no later Idling finds
            // anything to run or show.
            _startupCheckPending = false;
            _pendingNotification = null;
            UnsubscribeIdling_NoLock();
        }

        // The CTS is disposed only after the drain, so its token stays usable while a running
        // check is being waited on.
        DrainInFlightTask();

        try
        {
            _lifetimeCts?.Dispose();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateChecker.Dispose: CTS dispose failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _lifetimeCts = null;
        }

        DiagnosticLogger.Log("AutoUpdateChecker: disposed.");
    }

    /// <summary>
    /// Bounded wait for startup/daily check tasks during shutdown. Uses
    /// <see cref="Task.Wait(TimeSpan)"/> — sequential effective waits stay within one deadline.
    /// </summary>
    internal static readonly TimeSpan DisposeDrainTimeout = TimeSpan.FromSeconds(35);

    private void DrainInFlightTask()
    {
        // One deadline covers every loop pass, and each wait uses only the time left; a first wait
        // that takes 20s leaves 15s.
        var deadline = DateTime.UtcNow + DisposeDrainTimeout;
        while (true)
        {
            Task? task;
            bool checkInFlight;
            lock (_gate)
            {
                task = _inFlightTask;
            }

            // The gate flag is cleared in the task's own finally, so both are checked; the loop
            // ends only when neither shows work.
            checkInFlight = _inFlightGate.IsInFlight;
            if ((task is null || task.IsCompleted) && !checkInFlight) return;

            var remaining = deadline - DateTime.UtcNow;
            // Once the deadline passes, Dispose logs and returns even though the check may still
            // be running.
            if (remaining <= TimeSpan.Zero)
            {
                DiagnosticLogger.Log(
                    $"AutoUpdateChecker.Dispose: in-flight check did not finish within " +
                    $"{DisposeDrainTimeout.TotalSeconds:0}s " +
                    $"(taskCompleted={task?.IsCompleted.ToString() ?? "n/a"}, checkInFlight={checkInFlight}).");
                return;
            }

            if (task is not null && !task.IsCompleted)
            {
                try
                {
                    // Wait returns false on timeout without throwing, and the loop then reaches
                    // the deadline branch. A faulted task surfaces as AggregateException, which is
                    // only logged.
                    task.Wait(remaining);
                }
                catch (AggregateException ae)
                {
                    DiagnosticLogger.Log(
                        $"AutoUpdateChecker.Dispose: in-flight task ended with " +
                        $"{ae.Flatten().InnerException?.GetType().Name ?? ae.GetType().Name}: " +
                        $"{ae.Flatten().InnerException?.Message ?? ae.Message}");
                }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log(
                        $"AutoUpdateChecker.Dispose: wait failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
            else
            {
                // Gate still true after task completion — give finally a moment to clear.
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>Deterministic copy tests (exact spacing: blank line between Available|Message).</summary>
    internal static string BuildUpdateAvailableMessage(string currentVersion, string availableVersion)
        => AutoUpdateCheckLogic.BuildUpdateAvailableMessage(currentVersion, availableVersion);

    /// <summary>
    /// Catches everything so no exception escapes on the timer's pool thread.
    /// </summary>
    private void OnDailyTimer(object? state)
    {
        try
        {
            RequestCheck("daily");
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"AutoUpdateChecker.OnDailyTimer: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void RequestCheck(string reason)
    {
        // After Dispose the CTS may be null or already disposed; both cases just return.
        if (Volatile.Read(ref _disposed) != 0) return;

        var cts = _lifetimeCts;
        if (cts is null) return;

        CancellationToken token;
        try
        {
            token = cts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        Task task;
        bool started;
        try
        {
            // The work lambda runs on the thread pool. It rechecks disposal and cancellation, then
            // runs TryCheckAsync with UpdateService as the check, and stores any result as the
            // pending notification for the next Idling.
            started = _inFlightGate.TryStart(
                async ct =>
                {
                    try
                    {
                        if (Volatile.Read(ref _disposed) != 0 || ct.IsCancellationRequested) return;

                        var notification = await AutoUpdateCheckLogic
                            .TryCheckAsync(
                                _getCurrentVersion,
                                (version, httpCt) => _updateService.CheckForUpdateAsync(version, httpCt),
                                reason,
                                ct)
                            .ConfigureAwait(false);

                        // A result that arrives after Dispose has started is dropped.
                        if (notification is null || Volatile.Read(ref _disposed) != 0) return;

                        lock (_gate)
                        {
                            // Rechecked under the lock because Dispose clears _pendingNotification
                            // under the same lock; without this, a result could be stored after
                            // that clear.
                            if (Volatile.Read(ref _disposed) != 0) return;

                            _pendingNotification = notification;
                        }

                        DiagnosticLogger.Log(
                            $"AutoUpdateCheck ({reason}): notification queued for Idling " +
                            $"({notification.CurrentVersion} -> {notification.AvailableVersion}).");
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLogger.Log(
                            $"AutoUpdateCheck ({reason}): task failed {ex.GetType().Name}: {ex.Message}");
                    }
                },
                token,
                out task!);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateCheck ({reason}): failed to schedule task {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (!started)
        {
            // A refusal caused by cancellation is silent; any other refusal means a check is
            // already running, and this request is skipped.
            if (token.IsCancellationRequested) return;
            DiagnosticLogger.Log($"AutoUpdateCheck ({reason}): already in flight; skip.");
            return;
        }

        lock (_gate)
        {
            // Recorded after scheduling; a task that has already finished is treated as done by
            // DrainInFlightTask.
            _inFlightTask = task;
        }
    }

    /// <summary>Main thread: no TaskDialog during command execution.</summary>
    private void OnIdling(object? sender, IdlingEventArgs e)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Returns early while the update dialog is open, so the startup request and any queued
            // result wait.
            if (Volatile.Read(ref _dialogOpen) != 0) return;

            var runStartupCheck = false;
            lock (_gate)
            {
                // Nothing to do unless the startup check is still pending or a result is queued.
                if (!_startupCheckPending && _pendingNotification is null) return;
                if (_startupCheckPending)
                {
                    // Clearing the flag under the lock makes the startup check run only once, on
                    // the first Idling that reaches here.
                    _startupCheckPending = false;
                    runStartupCheck = true;
                }
            }

            if (runStartupCheck)
            {
                RequestCheck("startup");
            }

            // A check requested just above runs on the pool, so its result is shown on a later
            // Idling.
            TryShowPendingNotification();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log($"AutoUpdateChecker.OnIdling: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void TryShowPendingNotification()
    {
        AutoUpdateNotification notification;
        lock (_gate)
        {
            if (_pendingNotification is null) return;
            // While a Galvoto command is executing, the notification stays queued for a later
            // Idling.
            if (ClickRouterState.IsCommandExecutionActive) return;

            var liveVersion = _getCurrentVersion();
            // Revalidation drops a result when the installed pack has changed. For example, it was
            // checked at 1.0, the pack is now 1.1, and 1.1 is available.
            if (!AutoUpdateCheckLogic.IsNotificationStillValid(_pendingNotification, liveVersion))
            {
                DiagnosticLogger.Log(
                    $"AutoUpdateChecker: discarded stale notification (checkedAt={_pendingNotification.CurrentVersion}, available={_pendingNotification.AvailableVersion}, live={liveVersion ?? "<null>"}).");
                _pendingNotification = null;
                return;
            }

            // Taking the notification out under the lock means only one caller can show it.
            notification = _pendingNotification;
            _pendingNotification = null;
        }

        // Only one TaskDialog at a time; a newer pending notification waits for this dialog to close.
        if (Interlocked.Exchange(ref _dialogOpen, 1) != 0)
        {
            // If a dialog is already open, the claimed notification goes back unless a newer one
            // arrived meanwhile, in which case the newer one is kept.
            lock (_gate)
            {
                _pendingNotification ??= notification;
            }

            return;
        }

        UpdateInfo? preconfirmedUpdate = null;
        try
        {
            // When the live read is null, it falls back to the recorded version; the validity
            // check then tests only whether the available version is newer.
            var currentVersion = _getCurrentVersion() ?? notification.CurrentVersion;
            if (!AutoUpdateCheckLogic.IsNotificationStillValid(notification, currentVersion))
            {
                DiagnosticLogger.Log(
                    $"AutoUpdateChecker: discarded stale notification after claim (available={notification.AvailableVersion}, live={currentVersion}).");
                return;
            }

            // The Update option is offered only when UIApplication is available; the return value
            // says whether the user chose to update.
            var startUpdate = UpdateAvailableDialog.Show(
                currentVersion,
                notification.AvailableVersion,
                notification.UpdateInfo.ReleaseNotes,
                _uiApplication is not null);

            DiagnosticLogger.Log(
                $"AutoUpdateChecker: showed update dialog " +
                $"({currentVersion} -> {notification.AvailableVersion}, startUpdate={startUpdate}).");

            if (startUpdate)
            {
                // Pass the already-resolved check result through the Ribbon Update command.
                preconfirmedUpdate = notification.UpdateInfo;
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateChecker: TaskDialog failed (notification dropped): {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // The flag is cleared in finally, so a dialog that throws still allows later dialogs;
            // the thrown notification itself is dropped.
            Interlocked.Exchange(ref _dialogOpen, 0);
        }

        // PostCommand/navigation after _dialogOpen reset — avoids deferred modal work landing after reset.
        if (preconfirmedUpdate is not null)
        {
            // The UpdateInfo is stored before posting so the Update command can use it. If posting
            // fails, it is cleared so a later manual Update does not reuse it.
            UpdateCommandState.SetPreconfirmedUpdate(preconfirmedUpdate);
            if (!TryPostUpdateCommand())
            {
                UpdateCommandState.ClearPreconfirmedUpdate();
            }
        }
    }

    /// <summary>
    /// Routes through the existing Ribbon Update command. PostCommand — not PushButton.PerformClick —
    /// because this path is already on the Revit API thread.
    /// </summary>
    private bool TryPostUpdateCommand()
    {
        try
        {
            if (_uiApplication is null)
            {
                DiagnosticLogger.Log("AutoUpdateChecker: Update requested but UIApplication is unavailable.");
                return false;
            }

            // No command is posted while a Galvoto command runs; the user is told to retry
            // instead.
            if (ClickRouterState.IsCommandExecutionActive)
            {
                DiagnosticLogger.Log(
                    "AutoUpdateChecker: Update requested but a Galvoto command is already running; skip PostCommand.");
                TaskDialog.Show(
                    "Galvoto Update",
                    "A Galvoto command is already running. Please wait for it to finish, then try Update again.");
                return false;
            }

            // The lookup uses the lower-cased Ribbon Update command id; null means the command is
            // not registered in this session.
            var updateCommandId = RevitCommandId.LookupCommandId(
                ClickRouter.UpdateCommandId.ToLowerInvariant());
            if (updateCommandId is null)
            {
                DiagnosticLogger.Log(
                    "AutoUpdateChecker: LookupCommandId(Update) returned null; command not registered.");
                TaskDialog.Show(
                    "Galvoto Update",
                    "Could not start the update because it is not registered in this Revit session. " +
                    "Try restarting Revit, or use the Update button on the Galvoto ribbon when a project is open.");
                return false;
            }

            // PostCommand only queues the command to run after control returns to Revit, so true
            // means posted, not completed.
            _uiApplication.PostCommand(updateCommandId);
            DiagnosticLogger.Log("AutoUpdateChecker: PostCommand(Update) issued from notification dialog.");
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateChecker: PostCommand(Update) failed: {ex.GetType().Name}: {ex.Message}");
            // The failure dialog is guarded too; if it throws, that is only logged, and false is
            // still returned.
            try
            {
                TaskDialog.Show(
                    "Galvoto Update",
                    $"Could not start the update: {ex.Message}\n\n" +
                    "Try the Update button on the Galvoto ribbon when a project is open.");
            }
            catch (Exception dialogEx)
            {
                DiagnosticLogger.Log(
                    $"AutoUpdateChecker: failure dialog also failed: {dialogEx.GetType().Name}: {dialogEx.Message}");
            }

            return false;
        }
    }

    /// <summary>
    /// Callers must hold _gate; the flag stops the handler from being attached twice.
    /// </summary>
    private void SubscribeIdling_NoLock()
    {
        if (_idlingSubscribed) return;
        _application.Idling += OnIdling;
        _idlingSubscribed = true;
    }

    private void UnsubscribeIdling_NoLock()
    {
        if (!_idlingSubscribed) return;
        try
        {
            _application.Idling -= OnIdling;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log(
                $"AutoUpdateChecker: Idling unsubscribe failed: {ex.GetType().Name}: {ex.Message}");
        }

        // The flag is cleared even if removal throws, so the unsubscribe is not attempted again.
        _idlingSubscribed = false;
    }
}
