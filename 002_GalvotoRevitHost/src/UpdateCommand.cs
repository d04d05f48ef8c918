/*
 * Runs the update flow as a Revit external command: it claims the shared exclusive-run guard,
 * reads the shared state held in UpdateCommandState, and then either reuses a parked update that
 * is still valid or checks for one and asks the user to confirm. The check is retried once if the
 * pack recovers an expired session. A confirmed update is prepared on a background task under a
 * command-pack folder lock while a modal progress window pumps Revit's thread, and the install
 * step is marshalled back onto that window's dispatcher. The task records an outcome, always
 * closes the window, and ShowRunResult turns that outcome into a dialog and a Revit Result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Ribbon;
using Galvoto.Revit.Host.Update;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Galvoto.Revit.Host;

[Transaction(TransactionMode.Manual)]
public sealed class UpdateCommand : IExternalCommand
{

    public const string CommandId = "B8E4F7A2-3C6D-4E1B-9F5A-2D8C7E6B1A3F";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // When another command holds the guard, the busy case still returns Succeeded, so the
        // dialog is the only signal that nothing ran.
        if (!ClickRouter.TryEnterCommandExecution())
        {
            // Drop any parked update so a later invocation cannot claim it.
            UpdateCommandState.ClearPreconfirmedUpdate();

            DiagnosticLogger.Log("UpdateCommand: exclusive-run already held; dropping.");
            TaskDialog.Show("Galvoto",
                "A Galvoto command is already running. Please wait for it to complete before clicking another button.");
            return Result.Succeeded;
        }

        try
        {
            // The guard stays held for the whole run, including the modal progress window, and the
            // finally releases it even if ExecuteCore throws.
            return ExecuteCore(commandData.Application);
        }
        finally
        {
            ClickRouter.ReleaseGuard();
        }
    }

    private Result ExecuteCore(UIApplication application)
    {
        DiagnosticLogger.Log("UpdateCommand.ExecuteCore ENTERED.");

        var updateService = UpdateCommandState.UpdateService;
        var currentPack = UpdateCommandState.CurrentPack;
        var hostServices = UpdateCommandState.HostServices;

        // All three values are set outside this command, and a null in any one of them aborts the
        // run before any network or UI work.
        if (updateService is null || currentPack is null || hostServices is null)
        {
            // Even on this early abort, consume any stale pending so it can't
            // be claimed by a later, unrelated invocation.
            DiagnosticLogger.Log("  -> UpdateService/CurrentPack/HostServices is null. Not initialized.");
            UpdateCommandState.TakePreconfirmedUpdate();
            TaskDialog.Show("Galvoto Update", "Update system is not initialized. Please restart Revit.");
            return Result.Failed;
        }

        DiagnosticLogger.Log("  -> Current version: " + currentPack.Version);
        DiagnosticLogger.LogProcessMemory("update-start");

        // Taking the parked update clears its slot whether or not an update comes back, so a
        // parked update is used at most once. Null comes back once the update's lifetime has
        // expired.
        UpdateInfo updateInfo = UpdateCommandState.TakePreconfirmedUpdate();

        if (updateInfo is not null)
        {
            // Re-validate the preconfirmed target before trusting `updateInfo`. Any mismatch → discard and fall
            // through to a fresh check + normal confirm dialog.
            if (AutoUpdateCheckLogic.IsPreconfirmedUpdateStillValid(updateInfo.Version, currentPack.Version))
            {
                DiagnosticLogger.Log("  -> Using preconfirmed update " + updateInfo.Version
                    + " (auto dialog; skip re-check + re-confirm).");
            }
            else
            {
                DiagnosticLogger.Log("  -> Preconfirmed update " + updateInfo.Version
                    + " is stale vs live " + currentPack.Version + "; re-checking.");

                updateInfo = null;
            }
        }

        // Reached when no update was parked, or after a stale parked update was discarded above.
        if (updateInfo is null)
        {
            try
            {
                DiagnosticLogger.Log("  -> Checking for update...");

                // Blocks Revit's thread until the check completes. A failure after the single
                // retry lands in the catch blocks below.
                updateInfo = CheckForUpdateRecoveringSession(updateService, currentPack);

                DiagnosticLogger.Log("  -> CheckForUpdateAsync returned: "
                    + (updateInfo is null ? "null (up to date)" : updateInfo.Version));
            }
            catch (UpdateCheckException ex)
            {
                DiagnosticLogger.Log("  -> CheckForUpdateAsync THREW UpdateCheckException: " + ex.Message);

                TaskDialog.Show("Galvoto Update - Check Failed", "Failed to check for updates.\n\n" + ex.Message);
                return Result.Failed;
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("  -> CheckForUpdateAsync THREW " + ex.GetType().Name + ": " + ex.Message);

                TaskDialog.Show(
                    "Galvoto Update - Check Failed",
                    "Failed to check for updates.\n\n" + ex.GetType().Name + ": " + ex.Message);
                return Result.Failed;
            }

            // A null result from the check means the installed version is current.
            if (updateInfo is null)
            {
                TaskDialog.Show("Galvoto Update", "You are running the latest version (" + currentPack.Version + ").");

                return Result.Succeeded;
            }

            // Declining the dialog is a normal end, so the command still reports Succeeded.
            if (!UpdateAvailableDialog.Show(
                currentPack.Version,
                updateInfo.Version,
                updateInfo.ReleaseNotes, offerUpdate: true))
            {
                DiagnosticLogger.Log("UpdateCommand: update declined.");

                return Result.Succeeded;
            }
        }

        UpdateRunResult runResult = RunUpdateWithProgress(updateService, updateInfo, currentPack, hostServices,
            application.MainWindowHandle);

        DiagnosticLogger.LogProcessMemory("update-finished");
        // This only clears this method's local reference. The copy passed to RunUpdateWithProgress
        // is cleared inside its task, and the shared CurrentPack is reassigned there and again in
        // ShowRunResult.
        currentPack = null;
        DiagnosticLogger.Log("UpdateCommand: released local currentPack reference after update run.");
        return ShowRunResult(runResult, updateInfo);
    }

    /// <summary>
    /// Carries the outcome and an optional message from the background task to ShowRunResult.
    /// </summary>
    private sealed record UpdateRunResult(UpdateOutcome Outcome, string? ErrorMessage);

    /// <summary>
    /// If the check fails with AuthenticationRequired, the pack is asked to recover its session and
    /// the check is retried exactly once. A recovery that returns false or throws makes the
    /// original exception propagate.
    /// </summary>
    private static UpdateInfo? CheckForUpdateRecoveringSession(
        UpdateService updateService,
        LoadedCommandPack pack)
    {
        try
        {
            // Starting the async check on the thread pool means it runs without Revit's
            // synchronization context, so blocking here with GetResult does not wait on a
            // continuation queued to this same thread.
            return Task.Run(() => updateService.CheckForUpdateAsync(pack.Version))
                .GetAwaiter().GetResult();
        }
        catch (UpdateCheckException ex) when (ex.AuthenticationRequired)
        {
            DiagnosticLogger.Log(
                "  -> Update check got 401; asking the Pack to recover the session.");

            bool recovered = false;
            try
            {
                recovered = GalvotoHostApplication.InvokePackOnHostAuthenticationFailure(pack);
            }
            catch (Exception recoveryEx)
            {
                // Exceptions thrown by recovery are logged and counted as not recovered, so the
                // caller sees the original authentication error instead.
                DiagnosticLogger.Log(
                    "  -> Pack session recovery failed: " + recoveryEx);
            }

            if (!recovered)
            {
                // A bare throw rethrows the original UpdateCheckException with its stack intact.
                throw;
            }

            DiagnosticLogger.Log(
                "  -> Session recovered; retrying update check once.");

            return Task.Run(() => updateService.CheckForUpdateAsync(pack.Version))
                .GetAwaiter().GetResult();
        }
    }

    private UpdateRunResult RunUpdateWithProgress(
        UpdateService updateService,
        UpdateInfo updateInfo,
        LoadedCommandPack currentPack,
        Abstractions.IGalvotoHostServices hostServices,
        IntPtr revitMainWindowHandle)
    {
        // Cancelled from the window's Cancel button. It is disposed only after the task has been
        // awaited below, so the task never sees a disposed source.
        using var cts = new CancellationTokenSource();
        var window = new UpdateProgressWindow();

        if (revitMainWindowHandle != IntPtr.Zero)
        {
            // Makes Revit's main window the owner of the WPF window. This step is skipped when no
            // handle is available.
            new WindowInteropHelper(window)
            {
                Owner = revitMainWindowHandle
            };
        }

        window.CancelRequested += () => cts.Cancel();

        // Progress reported from the background task is posted to the window's thread without
        // blocking the reporter.
        var progress = new DispatcherProgress<UpdateProgress>(window.Dispatcher, window.UpdateProgress);

        // Starting value only, because every path through the task assigns its own outcome before
        // the window closes.
        var result = new UpdateRunResult(UpdateOutcome.FailedRolledBack, null);

        Task updateTask = Task.Run(() =>
        {
            try
            {
                // The folder lock is held across both prepare and apply, and it is released before
                // the finally closes the window.
                using (updateService.AcquireCommandPackFolderLock(TimeSpan.FromMinutes(5)))
                {
                    UpdatePrepareResult prepareResult = updateService.PrepareUpdateAsync(updateInfo, progress, cts.Token)
                        .GetAwaiter().GetResult();
                    if (prepareResult.Result != UpdateResult.Succeeded)
                    {
                        DiagnosticLogger.Log(
                            $"UpdateCommand: PrepareUpdateAsync returned {prepareResult.Result} (not Succeeded). Aborting. " +
                            $"Message={prepareResult.ErrorMessage}");

                        // Only FailedNoStateChanged keeps its own outcome. Any other non-success
                        // result from prepare is reported as rolled back.
                        result = prepareResult.Result == UpdateResult.FailedNoStateChanged
                           ? new UpdateRunResult(UpdateOutcome.FailedNoStateChanged, prepareResult.ErrorMessage)
                           : new UpdateRunResult(UpdateOutcome.FailedRolledBack, prepareResult.ErrorMessage);
                        return;
                    }

                    // A synchronous Invoke, so the Installing phase is on screen before
                    // ApplyUpdate starts.
                    window.Dispatcher.Invoke(() => window.UpdateProgress(new UpdateProgress(UpdatePhase.Installing, null, "Installing update...")));

                    // A missing pack throws UpdateException, which the catch below reports as
                    // Catastrophic.
                    LoadedCommandPack packToUnload = currentPack
                        ?? throw new UpdateException("UpdateCommand: current pack reference was released before ApplyUpdate.");

                    // Runs ApplyUpdate on the window's dispatcher thread, which is the thread that
                    // created the window and is pumping ShowDialog, while the task thread waits
                    // for the result.
                    UpdatePrepareResult applyResult = window.Dispatcher.Invoke(() =>
                    {
                        return updateService.ApplyUpdate(packToUnload, hostServices);
                    });

                    DiagnosticLogger.Log(
                        $"UpdateCommand: ApplyUpdate returned {applyResult.Result}. Message={applyResult.ErrorMessage}");

                    result = applyResult.Result == UpdateResult.Succeeded
                       ? new UpdateRunResult(UpdateOutcome.Succeeded, null)
                       : new UpdateRunResult(UpdateOutcome.FailedRolledBack, applyResult.ErrorMessage);

                    // The shared CurrentPack is pointed at the router's active pack whether apply
                    // succeeded or failed.
                    UpdateCommandState.CurrentPack = ClickRouterState.ActivePack;
                    // Drops the old pack references captured by this lambda.
                    currentPack = null;
                    packToUnload = null;
                    DiagnosticLogger.Log("UpdateCommand: updated CurrentPack state and released update-task old pack reference.");
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                DiagnosticLogger.Log("UpdateCommand: update cancelled by user.");
                result = new UpdateRunResult(UpdateOutcome.Cancelled, null);
            }
            catch (UpdateException ex)
            {
                // UpdateException and any other exception both map to Catastrophic; they differ
                // only in the log line.
                DiagnosticLogger.Log("UpdateCommand: catastrophic failure (UpdateException): " + ex.Message);
                result = new UpdateRunResult(UpdateOutcome.Catastrophic, ex.Message);
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("UpdateCommand: catastrophic failure (" + ex.GetType().Name + "): " + ex.Message);
                result = new UpdateRunResult(UpdateOutcome.Catastrophic, ex.Message);
            }
            finally
            {
                // Runs on every path, and closing the window is what lets the ShowDialog call
                // below return.
                window.Dispatcher.Invoke(() =>
                {
                    window.MarkClosedByCode();
                    window.Close();
                });
            }
        });

        // Blocks Revit's thread in a nested message loop that still processes the task's Invoke
        // and BeginInvoke calls. Once the window closes, the task is already in or past its
        // finally, so the wait that follows is short.
        window.ShowDialog();
        updateTask.GetAwaiter().GetResult();

        return result;
    }

    /// <summary>
    /// Only Catastrophic and unknown outcomes return Failed. Failures that left the current version
    /// in place, or restored it, still report Succeeded.
    /// </summary>
    private static Result ShowRunResult(UpdateRunResult runResult, UpdateInfo updateInfo)
    {
        switch (runResult.Outcome)
        {
            case UpdateOutcome.Succeeded:
                UpdateCommandState.CurrentPack = ClickRouterState.ActivePack;

                TaskDialog.Show(
                    "Galvoto Update",
                    "Successfully updated to version " + updateInfo.Version + ".");
                return Result.Succeeded;

            case UpdateOutcome.Cancelled:
                TaskDialog.Show(
                    "Galvoto Update",
                    "Update cancelled. You can try again later.");
                return Result.Succeeded;

            case UpdateOutcome.FailedNoStateChanged:
                TaskDialog.Show(
                    "Galvoto Update - Failed",
                    "The update did not apply. Your current version is still active.\n\n" + runResult.ErrorMessage);
                return Result.Succeeded;

            case UpdateOutcome.FailedRolledBack:
                // A rollback may have reloaded a pack, so the shared CurrentPack is refreshed from
                // the router here as well.
                UpdateCommandState.CurrentPack = ClickRouterState.ActivePack;

                TaskDialog.Show(
                    "Galvoto Update - Failed",
                    "The update failed and the previous version was restored. You can continue working.\n\n" + runResult.ErrorMessage);
                return Result.Succeeded;

            case UpdateOutcome.Catastrophic:
                TaskDialog.Show(
                    "Galvoto Update - Critical Error",
                    "The update failed and recovery was not possible.\n\n" + runResult.ErrorMessage +
                    "\n\nPlease restart Revit. Your work is not lost.");
                return Result.Failed;

            default:
                return Result.Failed;
        }
    }

    private enum UpdateOutcome
    {
        Succeeded,
        Cancelled,
        FailedNoStateChanged,
        FailedRolledBack,
        Catastrophic
    }

    /// <summary>
    /// An IProgress adapter that delivers each reported value to a callback on a given dispatcher.
    /// </summary>
    private sealed class DispatcherProgress<T> : IProgress<T>
    {
        private readonly Dispatcher _dispatcher;
        private readonly Action<T> _callback;

        public DispatcherProgress(Dispatcher dispatcher, Action<T> callback)
        {
            _dispatcher = dispatcher;
            _callback = callback;
        }

        void IProgress<T>.Report(T value)
        {
            // BeginInvoke returns at once, so the callback runs later on the dispatcher thread,
            // and only while that thread is pumping messages.
            _dispatcher.BeginInvoke(new Action(() => _callback(value)));
        }
    }
}
