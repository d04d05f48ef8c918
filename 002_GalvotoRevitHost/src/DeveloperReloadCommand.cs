/*
 * Revit command that prepares a developer reload through the update service and then applies it to
 * the current pack, reporting each outcome in a task dialog. It runs under a click guard and a
 * pack-folder lock. It reads the update service, current pack and host services from
 * UpdateCommandState, which must already be populated, and writes the resulting active pack back
 * there.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Revit.Host.Update;
using Galvoto.Revit.Host.Ribbon;

namespace Galvoto.Revit.Host
{
    /// <summary>Explicit opt-in command: force the installed Developer Pack and reload it in-session.</summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DeveloperReloadCommand : IExternalCommand
    {
        public const string CommandId = "C9D5E3A1-6B4F-4D29-8A7C-2E1F5B6D9C30";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // If another command holds the guard, the click is dropped and reported as Succeeded.
            // The return comes before the try, so the finally does not release a guard this call
            // never entered.
            if (!ClickRouter.TryEnterCommandExecution())
            {
                DiagnosticLogger.Log("DeveloperReloadCommand: exclusive-run already held; dropping.");
                TaskDialog.Show("Galvoto", "A Galvoto command is already running. Please wait for it to complete before clicking another button.");
                return Result.Succeeded;
            }

            try
            {
                var updateService = UpdateCommandState.UpdateService;
                var currentPack = UpdateCommandState.CurrentPack;
                var hostServices = UpdateCommandState.HostServices;
                if (updateService == null || currentPack == null || hostServices == null)
                    throw new UpdateException("Developer reload is unavailable because Galvoto Host is not initialized.");

                // The lock spans both prepare and apply, and is disposed on every exit from the
                // block, including the early Failed returns.
                using (updateService.AcquireCommandPackFolderLock(TimeSpan.FromMinutes(5)))
                {
                    var plan = updateService.PrepareDeveloperReload();
                    // Succeeded is the only success value, for both the plan and the apply.
                    if (plan.Result != UpdateResult.Succeeded)
                    {
                        TaskDialog.Show("Galvoto Developer Reload", plan.ErrorMessage ?? "Developer Pack was not activated.");
                        return Result.Failed;
                    }

                    var apply = updateService.ApplyUpdate(currentPack, hostServices);
                    // CurrentPack is refreshed before the apply result is checked, so after a
                    // failed apply it points at whatever ClickRouterState reports as active. If
                    // that is null, it keeps the previous pack.
                    UpdateCommandState.CurrentPack = ClickRouterState.ActivePack ?? currentPack;
                    if (apply.Result != UpdateResult.Succeeded)
                    {
                        TaskDialog.Show("Galvoto Developer Reload", apply.ErrorMessage ?? "Developer Pack failed to load. Previous Pack was restored.");
                        return Result.Failed;
                    }

                    TaskDialog.Show("Galvoto Developer Reload", "Developer Pack loaded.");
                    return Result.Succeeded;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the uninitialized-state UpdateException above, is
                // logged and shown, and then turned into Failed instead of propagating to Revit.
                DiagnosticLogger.Log("DeveloperReloadCommand failed: " + ex.GetType().Name + ": " + ex.Message);
                TaskDialog.Show("Galvoto Developer Reload", ex.Message);
                return Result.Failed;
            }
            finally
            {
                ClickRouter.ReleaseGuard();
            }
        }
    }
}
