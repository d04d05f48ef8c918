using System;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Galvoto.Revit.Host.CommandPack;
using Galvoto.Revit.Host.Manifest;

namespace Galvoto.Revit.Host.Ribbon
{
    /// <summary>
    /// Routes Galvoto button clicks to real Revit external command IDs via
    /// <c>UIApplication.PostCommand()</c>.
    ///
    ///   1. This class subscribes to <c>UIElementActivated</c> from
    ///      <c>Autodesk.Windows.ComponentManager</c>.
    ///   2. When a ribbon item fires, the handler checks whether the item's Id
    ///      matches a known Galvoto Pack button Id or a special case (Update /
    ///      Developer Reload) by inspecting the active LoadedCommandPack manifest.
    ///   3. For Pack buttons: stores the routing target in ClickRouterState and
    ///      calls PostCommand with the ClickForwarderCommand Ext ID. When that
    ///      command runs, it reads the routing target and invokes the real
    ///      typed command.
    ///   4. For Update / Developer Reload: calls PostCommand with their own
    ///      Ext IDs directly.
    ///
    /// PostCommand is queued: it returns immediately and the command runs once
    /// Revit's command pipeline is ready.
    /// </summary>
    public sealed class ClickRouter
    {
        /// <summary>
        /// The non-localizable Ext External Command ID for
        /// <see cref="ClickForwarderCommand"/>.
        /// PostCommand targets this command; the actual Pack command
        /// executes when this command's Execute() method runs.
        /// </summary>
        public const string ForwarderCommandId = "7A3F2E81-5B6C-4D9A-8E2F-1A7B9C3D4E5F";

        /// <summary>
        /// The non-localizable Ext External Command ID for the Update button.
        /// Update has its own command (not routed through the forwarder).
        /// </summary>
        public const string UpdateCommandId = "B8E4F7A2-3C6D-4E1B-9F5A-2D8C7E6B1A3F";

        /// <summary>
        /// The non-localizable Ext External Command ID for Developer Reload.
        /// Same pattern: own command, not routed through forwarder.
        /// </summary>
        public const string DeveloperReloadCommandId = "C9D5E3A1-6B4F-4D29-8A7C-2E1F5B6D9C30";

        /// <summary>
        /// Well-known Button Id for the Update button.
        /// </summary>
        public const string UpdateButtonId = "Btn_Host_Update";

        /// <summary>
        /// Well-known Button Id for the Developer Reload button.
        /// </summary>
        public const string DeveloperReloadButtonId = "Btn_Host_DeveloperReload";

        /// <summary>
        /// Captured once in the constructor and used for every PostCommand.
        /// </summary>
        private readonly UIApplication _uiApplication;
        private bool _subscribed;

        /// <summary>
        /// Throws when no UIApplication field is found, so a router never exists without one.
        /// </summary>
        public ClickRouter(UIControlledApplication uiControlledApplication)
        {
            DiagnosticLogger.Log("ClickRouter constructor: extracting UIApplication via reflection...");
            _uiApplication = GetUIApplication(uiControlledApplication)
                ?? throw new InvalidOperationException(
                    "ClickRouter: could not extract UIApplication from UIControlledApplication. " +
                    "The private field name may have changed in this Revit version.");
            DiagnosticLogger.Log("ClickRouter constructor: UIApplication extracted successfully.");
        }

        /// <summary>
        /// Publishing clears any pending click and gives the pack the next generation. Passing null
        /// stops all routing.
        /// </summary>
        public LoadedCommandPack? SetActivePack(LoadedCommandPack? pack)
        {
            var active = ClickRouterState.PublishActivePack(pack);
            DiagnosticLogger.Log(active is null
                ? "ClickRouter.SetActivePack: active pack cleared; pending command cleared."
                : $"ClickRouter.SetActivePack: active generation={active.Generation}, version={active.Version}; pending command cleared.");
            return active;
        }

        public void Start()
        {
            // Start and Stop are idempotent. Subscribing twice would store and post twice per
            // click.
            if (_subscribed)
            {
                return;
            }

            ComponentManager.UIElementActivated += OnUIElementActivated;
            _subscribed = true;
            DiagnosticLogger.Log("ClickRouter.Start: subscribed to ComponentManager.UIElementActivated.");
        }

        public void Stop()
        {
            if (!_subscribed)
            {
                return;
            }

            ComponentManager.UIElementActivated -= OnUIElementActivated;
            _subscribed = false;
        }

        /// <summary>
        /// Fires for every activated ribbon item in the session, not only Galvoto's, so the checks
        /// below drop foreign items early.
        /// </summary>
        private void OnUIElementActivated(object? sender, UIElementActivatedEventArgs e)
        {
            var buttonId = e.Item?.Id;
            if (buttonId is null)
            {
                return;
            }

            // An item with its own command handler (a Debug menu entry, which queues its command on
            // the menu's external event) runs through that handler; routing it too would run it twice.
            if (e.Item is RibbonCommandItem { CommandHandler: not null })
            {
                return;
            }

            // With no active pack nothing is routed, including Update and Developer Reload,
            // because this check comes before IsGalvotoButton.
            var pack = ClickRouterState.ActivePack;
            if (pack is null)
            {
                return;
            }

            // Update and Developer Reload pass regardless of the manifest. Other Ids must appear
            // in the active pack's manifest.
            if (!IsGalvotoButton(buttonId, pack))
            {
                return;
            }

            DiagnosticLogger.Log($"UIElementActivated Galvoto button Id={buttonId}, Text={e.Item.Text}, Name={e.Item.Name}");

            // General interlock. Exactly ONE Pack command may run at a time.
            // A second click while a command is running is ignored with a
            // warning.
            if (ClickRouterState.IsCommandExecutionActive)
            {
                // This only warns early. Because PostCommand runs later, exclusivity itself comes
                // from TryEnterCommandExecution in the forwarder.
                DiagnosticLogger.Log("  -> Command execution active. Showing warning and returning.");
                ShowMessage(
                    "A Galvoto command is already running. Please wait for it to complete before clicking another button.",
                    warning: false);
                return;
            }

            // Pack buttons route through ClickForwarderCommand, and the
            // forwarder decides which real command to run. System buttons
            // (Update, Developer Reload) have their own external commands
            // and do NOT store a pending command.
            if (buttonId != UpdateButtonId && buttonId != DeveloperReloadButtonId)
            {
                // Stored with the generation of the pack read above. If a reload publishes a newer
                // pack in between, the forwarder sees a mismatch and drops it.
                ClickRouterState.StorePendingCommand(pack, buttonId);
                DiagnosticLogger.Log($"  -> Stored pending button Id '{buttonId}' for generation {pack.Generation} (last-wins).");
            }

            // Every Pack button shares the forwarder's command id. The pending slot, not the
            // posted id, says which button to run.
            var commandId = buttonId == UpdateButtonId
                ? UpdateCommandId
                : buttonId == DeveloperReloadButtonId
                    ? DeveloperReloadCommandId
                    : ForwarderCommandId;

            // LookupCommandId is given the lowercase form of the command id.
            var eventCommandId = commandId.ToLowerInvariant();

            try
            {
                // LookupCommandId returns null when no external command with that id is registered
                // in this session.
                var revitCommandId = RevitCommandId.LookupCommandId(eventCommandId);
                if (revitCommandId is not null)
                {
                    DiagnosticLogger.Log($"  -> LookupCommandId('{eventCommandId}') succeeded. Calling PostCommand.");
                    _uiApplication.PostCommand(revitCommandId);
                    DiagnosticLogger.Log("  -> PostCommand returned (no exception).");
                }
                else
                {
                    DiagnosticLogger.Log($"  -> LookupCommandId('{eventCommandId}') returned NULL. Command not registered. Clearing pending.");
                    // Cleared so a later forwarder run cannot execute a click whose post never
                    // happened.
                    ClickRouterState.ClearPendingCommand();
                    ShowMessage(
                        "Galvoto could not start that command because it is not registered in this Revit session. Try reloading the plugin or restarting Revit. If it keeps failing, use Found a bug?",
                        warning: true);
                }
            }
            catch (Exception postCommandError)
            {
                DiagnosticLogger.Log($"  -> PostCommand THREW: {postCommandError.GetType().Name}: {postCommandError.Message}. Clearing pending.");
                // Same reason as above: the post failed, so the stored click must not run later.
                ClickRouterState.ClearPendingCommand();
                ShowMessage(
                    "Galvoto could not start the command: " + postCommandError.Message + ". Revit is still open. Try again, or use Found a bug? if it keeps failing.",
                    warning: true);
            }
        }

        /// <summary>
        /// These wrappers let ClickForwarderCommand take and release the shared interlock without
        /// using ClickRouterState directly.
        /// </summary>
        internal static bool TryEnterCommandExecution() => ClickRouterState.TryEnterCommandExecution();

        internal static void ReleaseGuard() => ClickRouterState.ExitCommandExecution();

        /// <summary>
        /// Kept out of the click handler, so the handler needs no WPF until a message is shown.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowMessage(string text, bool warning) =>
            System.Windows.MessageBox.Show(
                text,
                "Galvoto",
                System.Windows.MessageBoxButton.OK,
                warning ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);

        /// <summary>
        /// A linear manifest scan on every routed click, with no cache to keep in step after
        /// reloads.
        /// </summary>
        private static bool IsGalvotoButton(string buttonId, LoadedCommandPack pack)
        {
            if (buttonId == UpdateButtonId || buttonId == DeveloperReloadButtonId)
            {
                return true;
            }

            foreach (var panel in pack.Manifest.Panels)
            {
                foreach (var button in panel.Buttons)
                {
                    if (CheckButtonIdRecursive(button, buttonId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Must accept exactly the Ids that ClickForwarderCommand.FindButtonRecursive can find.
        /// </summary>
        private static bool CheckButtonIdRecursive(ManifestButton button, string buttonId)
        {
            if (button.Id == buttonId)
            {
                return true;
            }

            if (button.StackedButtons is not null)
            {
                foreach (var child in button.StackedButtons)
                {
                    if (CheckButtonIdRecursive(child, buttonId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first non-public instance field of type UIApplication, or null if there is
        /// none. This depends on the private layout of UIControlledApplication.
        /// </summary>
        internal static UIApplication? GetUIApplication(UIControlledApplication uiControlledApp)
        {
            return typeof(UIControlledApplication)
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .FirstOrDefault(f => f.FieldType == typeof(UIApplication))
                ?.GetValue(uiControlledApp) as UIApplication;
        }
    }
}
