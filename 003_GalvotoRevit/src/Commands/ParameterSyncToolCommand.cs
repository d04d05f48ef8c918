using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Infrastructure;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.ParameterSync;

namespace Galvoto.Revit.Commands;

/// <summary>
/// Opens the Parameter Sync window for the active document. The window verifies and changes
/// parameter values section by section while this command's Revit context is in scope.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class ParameterSyncToolCommand : IExternalCommand
{
    private const string DialogTitle = "Galvoto - Parameter Sync";

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            TrailCommandContext.BeginCommand("ParameterSync", commandData.Application);
            IServiceProvider services = GalvotoApplication.EnsureServices();
            // The view model reads the document through the context accessor, so the scope stays
            // open until the modal window closes.
            using (services.GetRequiredService<IRevitContextScopeFactory>()
                .BeginScope(new RevitCommandContext(commandData.Application)))
            {
                ParameterSyncDialogViewModel viewModel = services.GetRequiredService<ParameterSyncDialogViewModel>();
                viewModel.Initialize();
                bool? dialogResult = ShowWindow(viewModel, RevitWindowHandle.GetHandle(commandData.Application));
                Trail.Checkpoint("ParameterSync.Done", dialogResult == true ? "ok" : "closed");
            }

            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            Trail.Checkpoint("ParameterSync.Cancel");
            return Result.Cancelled;
        }
        catch (Exception ex)
        {
            CommandErrorTelemetry.TryRecord(commandData, ex, "ParameterSync.Command");
            return ExternalCommandResults.FailedWithDialog(
                DialogTitle,
                "Parameter Sync failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The window saves the settings and disposes the view model when it closes. Kept apart so a
    /// runtime without WPF fails on this call, inside the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool? ShowWindow(ParameterSyncDialogViewModel viewModel, IntPtr owner)
    {
        var window = new ParameterSyncWindow(viewModel);
        return RevitDialogHelper.ShowDialogWithOwner(window, owner, RevitWindowChrome.BlockingDialog);
    }
}
