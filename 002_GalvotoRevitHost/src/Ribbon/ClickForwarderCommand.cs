/*
 * Runs as the Revit external command that ClickRouter posts for pack buttons. It takes the pending
 * button Id from ClickRouterState and drops it when there is no active pack, no pending Id, or the
 * Id was stored under another pack generation. Otherwise it claims the exclusive-run interlock and
 * finds the button in the active pack's manifest panels, including stacked children. It then
 * resolves the command class from the pack assembly, asks the pack's feature safety gate unless
 * the Id is in the bypass list, and calls that command's Execute with Revit's own arguments. The
 * interlock is released in finally whatever the outcome.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Galvoto.Revit.Host.Ribbon
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ClickForwarderCommand : IExternalCommand
    {
        /// <summary>
        /// Button IDs that skip the feature safety gate.
        /// </summary>
        private static readonly string[] SafetyBypassButtonIds = new[]
        {
            "Account",
            "Help",
            "SendBugReport",
            "Messages",
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            DiagnosticLogger.Log("ClickForwarderCommand.Execute ENTERED.");

            // Everything being forwarded here should be a Pack Button Id.
            // System-owned buttons (Update, Developer Reload) have their own
            // external command IDs posted by ClickRouter, so they never
            // reach this forwarder.
            var pack = ClickRouterState.ActivePack;
            // A missing pack or pending Id returns before the interlock is entered, so the finally
            // release never runs for these early exits.
            if (pack is null)
            {
                DiagnosticLogger.Log("  -> ActivePack is null. Returning Succeeded (no exclusive-run enter).");
                return Result.Succeeded;
            }

            // TakePendingCommand swaps the slot to null atomically, so each stored click is
            // consumed at most once and a second post of this command finds nothing.
            var pendingCommand = ClickRouterState.TakePendingCommand();
            if (pendingCommand is null)
            {
                DiagnosticLogger.Log("  -> No pending Pack button Id. Returning Succeeded (no exclusive-run enter).");
                return Result.Succeeded;
            }
            // A mismatch means the click was stored before a different pack was published; for
            // example, an Id stored under generation 3 after a reload to generation 4 is dropped
            // instead of being looked up in the new manifest.
            if (pendingCommand.Generation != pack.Generation)
            {
                DiagnosticLogger.Log("  -> stale-generation-command-dropped: " +
                    $"pendingGeneration={pendingCommand.Generation}, activeGeneration={pack.Generation}, buttonId={pendingCommand.ButtonId}.");
                return Result.Succeeded;
            }
            var buttonId = pendingCommand.ButtonId;

            // Enter exclusive-run BEFORE running the Pack command so it also
            // covers the Pack command's internal Revit API calls.
            if (!ClickRouter.TryEnterCommandExecution())
            {
                // Returning before the try matters: a failed enter must not reach ReleaseGuard,
                // which would free the interlock held by the command already running.
                DiagnosticLogger.Log($"  -> Exclusive-run already held; dropping button '{buttonId}'.");
                return Result.Succeeded;
            }
            DiagnosticLogger.Log($"  -> Entered exclusive-run for button Id '{buttonId}' generation {pack.Generation}.");

            try
            {
                var result = ExecuteSingleCommand(pack, buttonId, commandData, ref message, elements);
                DiagnosticLogger.Log($"  -> ExecuteSingleCommand returned: {result}");
                return result;
            }
            catch (Exception commandError)
            {
                DiagnosticLogger.Log($"  -> ExecuteSingleCommand THREW: {commandError.GetType().Name}: {commandError.Message}");
                // Exceptions from the lookup, the gate or the pack command become Failed, with
                // Revit's message prefixed by the button Id and exception type name.
                message = $"{buttonId}: {commandError.GetType().Name}: {commandError.Message}";
                return Result.Failed;
            }
            finally
            {
                DiagnosticLogger.Log("  -> Exiting exclusive-run in finally.");
                // ReleaseGuard clears the pending slot and then resets the interlock to 0, on
                // Succeeded, Failed, Cancelled and thrown exceptions alike.
                ClickRouter.ReleaseGuard();
            }
        }

        /// <summary>
        /// The checks run in a fixed order: manifest lookup, type resolution, safety gate, then
        /// instantiation. The gate is therefore only asked about buttons whose class resolves, and
        /// a refusal returns Cancelled before any instance is created.
        /// </summary>
        private static Result ExecuteSingleCommand(
            Galvoto.Revit.Host.CommandPack.LoadedCommandPack pack,
            string buttonId,
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            Galvoto.Revit.Host.Manifest.ManifestButton? targetButton = null;

            // The first match in manifest order wins; the inner break only leaves the button loop,
            // so the outer check repeats it to leave the panel loop.
            foreach (var panel in pack.Manifest.Panels)
            {
                foreach (var button in panel.Buttons)
                {
                    targetButton = FindButtonRecursive(button, buttonId);
                    if (targetButton is not null)
                    {
                        break;
                    }
                }
                if (targetButton is not null)
                {
                    break;
                }
            }

            // A button that is found but has no CommandClassName fails the same way as an unknown
            // Id.
            if (targetButton is null || targetButton.CommandClassName is null)
            {
                DiagnosticLogger.Log($"  -> Button '{buttonId}' not found in manifest (or has no command class). Returning Failed.");
                message = $"ClickForwarder: button '{buttonId}' was not found in the active command manifest.";
                return Result.Failed;
            }

            var commandClassName = targetButton.CommandClassName;
            DiagnosticLogger.Log($"  -> Found command class '{commandClassName}' for button '{buttonId}'.");

            // Assembly.GetType with a name string returns null rather than throwing when the type
            // is absent, and it expects the namespace-qualified name.
            var commandType = pack.CommandAssembly.GetType(commandClassName);
            if (commandType is null)
            {
                DiagnosticLogger.Log($"  -> Type '{commandClassName}' NOT FOUND in assembly '{pack.CommandAssembly.FullName}'.");
                message = $"ClickForwarder: command type '{commandClassName}' not found in assembly '{pack.CommandAssembly.FullName}'. The manifest may reference a class that doesn't exist in the Pack DLL.";
                return Result.Failed;
            }
            DiagnosticLogger.Log($"  -> Type '{commandClassName}' found. Instantiating.");

            if (!IsSafetyBypassButton(buttonId) && !EnsureSafetyAllowed(pack, buttonId))
            {
                DiagnosticLogger.Log($"  -> SafetyGate blocked button '{buttonId}'.");
                return Result.Cancelled;
            }

            // Activator.CreateInstance needs a public parameterless constructor, otherwise it
            // throws into Execute's catch and reports Failed. A type that is not an
            // IExternalCommand is still constructed before the pattern check rejects it.
            if (Activator.CreateInstance(commandType) is not IExternalCommand commandInstance)
            {
                DiagnosticLogger.Log($"  -> Type '{commandClassName}' does not implement IExternalCommand.");
                message = $"ClickForwarder: type '{commandClassName}' does not implement IExternalCommand.";
                return Result.Failed;
            }

            DiagnosticLogger.Log($"  -> Invoking Execute on '{commandClassName}'.");
            return commandInstance.Execute(commandData, ref message, elements);
        }

        private static bool IsSafetyBypassButton(string buttonId)
        {
            foreach (var id in SafetyBypassButtonIds)
            {
                if (string.Equals(id, buttonId, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fails open: a missing gate service or an exception from the gate both allow the click,
        /// and only an explicit false from EnsureAllowed blocks it.
        /// </summary>
        private static bool EnsureSafetyAllowed(
            Galvoto.Revit.Host.CommandPack.LoadedCommandPack pack,
            string buttonId)
        {
            try
            {
                var gate = pack.Services.GetService(typeof(Galvoto.Revit.Host.Abstractions.IFeatureSafetyGate))
                    as Galvoto.Revit.Host.Abstractions.IFeatureSafetyGate;
                if (gate is null)
                {
                    DiagnosticLogger.Log("  -> IFeatureSafetyGate not registered; allowing (older pack).");
                    return true;
                }
                return gate.EnsureAllowed(buttonId);
            }
            catch (Exception gateError)
            {
                DiagnosticLogger.Log($"  -> SafetyGate threw; allowing. {gateError.GetType().Name}: {gateError.Message}");
                return true;
            }
        }

        /// <summary>
        /// Depth-first search that tests the node before its StackedButtons with ordinal string
        /// equality, returning the first match or null.
        /// </summary>
        private static Galvoto.Revit.Host.Manifest.ManifestButton? FindButtonRecursive(
            Galvoto.Revit.Host.Manifest.ManifestButton button,
            string buttonId)
        {
            if (button.Id == buttonId)
            {
                return button;
            }

            if (button.StackedButtons is not null)
            {
                foreach (var child in button.StackedButtons)
                {
                    var found = FindButtonRecursive(child, buttonId);
                    if (found is not null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }
    }
}
