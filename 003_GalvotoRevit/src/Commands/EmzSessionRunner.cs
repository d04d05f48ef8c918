using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Emz;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Placement;
using Galvoto.Revit.Emz;
using Galvoto.Revit.Pipeline;
using Galvoto.Revit.Telemetry;
using Galvoto.Revit.UI;

namespace Galvoto.Revit.Commands;

/// <summary>
/// The EMZ session of Auto-Tag: captures the scene without changing the document, serves it to the browser playground
/// while the session window is open, and writes what the user commits back as one atomic run.
/// </summary>
internal static class EmzSessionRunner
{
    public static Result Run(
        ExternalCommandData commandData,
        AutoTagPipelineProfile profile,
        AutoTagRunSurface surface,
        IServiceProvider services,
        RevitTelemetryReporter telemetryReporter,
        RuntimeGalvotoSettings config,
        IntPtr revitWindowHandle,
        Document document,
        View view,
        ElementSelection selection,
        Stopwatch commandStopwatch)
    {
        var prep = Stopwatch.StartNew();
        var captured = EmzSessionCapture.Capture(services, config, document, view, selection);
        if (captured is EmzCaptureOutcome.Stopped stopped)
        {
            return AutoTagPipelineRunner.Finish(stopped.Context, new AtomicRunResult(stopped.Outcome, null!, null!),
                commandData, telemetryReporter, revitWindowHandle, commandStopwatch, Stopwatch.StartNew(), surface);
        }

        var snapshot = ((EmzCaptureOutcome.Ready)captured).Snapshot;
        var telemetry = EmzTelemetry.Scene(snapshot, selection, prep.ElapsedMilliseconds);
        Trail.Checkpoint(profile.TrailCommandName + ".Emz.Scene", $"sites={snapshot.Payload.Sites.Count}");

        var playground = Stopwatch.StartNew();
        var (server, accepted, complete) = ShowSession(view.Name, snapshot, revitWindowHandle);
        using var _ = server;
        playground.Stop();
        if (accepted is not { } plan)
        {
            telemetry.Cancelled(playground.ElapsedMilliseconds, 0);
            Trail.Checkpoint(profile.TrailCommandName + ".Emz.Cancelled", null);
            return Result.Cancelled;
        }

        telemetry.Playground(snapshot.Payload, plan, playground.ElapsedMilliseconds, 0);
        try
        {
            var writeBack = Stopwatch.StartNew();
            var (run, counts, unplaced) = Write(snapshot, plan, commandData, telemetryReporter);
            telemetry.WriteBack(counts, unplaced, writeBack.ElapsedMilliseconds);
            var committed = run.Outcome.CompletedRun is not null && !run.Outcome.IsFailure;
            complete(committed
                ? new EmzCommitResponse(true, counts.AutoTagged, counts.AutoAssigned, unplaced, counts.Failed)
                : new EmzCommitResponse(false, 0, 0, 0, 0, run.Outcome.UserMessage ?? "Revit did not keep the EMZ tags."));
            return AutoTagPipelineRunner.Finish(snapshot.Context, run, commandData, telemetryReporter, revitWindowHandle,
                commandStopwatch, Stopwatch.StartNew(), surface, telemetry);
        }
        catch (Exception exception)
        {
            complete(new EmzCommitResponse(false, 0, 0, 0, 0, "Revit could not apply the EMZ tags."));
            Logger.Error("EMZ write-back failed: " + exception);
            throw;
        }
    }

    /// <summary>
    /// Opens the session window and its local server and shows the window: the server, the plan committed (null when
    /// the window closes without one) and the window's answer to the page. Kept apart so a runtime without WPF fails
    /// on this call, inside the caller's catch.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static (EmzLocalServer Server, EmzCommitPlan? Plan, Action<EmzCommitResponse> Complete) ShowSession(
        string viewName, EmzSessionSnapshot snapshot, IntPtr owner)
    {
        var window = new EmzSessionWindow(viewName);
        var server = new EmzLocalServer(snapshot.Payload, EmzEmbeddedAssets.Load(), window.AcceptCommit, window.RequestCancel, snapshot.ViewLines);
        window.Server = server;
        try
        {
            var accepted = RevitDialogHelper.ShowDialogWithOwner(window, owner, RevitWindowChrome.BlockingDialog);
            return (server, accepted == true ? window.Plan : null, window.Complete);
        }
        catch
        {
            server.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Resolves the committed plan (browser blocks first, then the auto-handled sites around them) and writes it in one
    /// atomic run; the counts are those of the sites written.
    /// </summary>
    private static (AtomicRunResult Run, EmzWriteBackSiteCounts Counts, int Unplaced) Write(
        EmzSessionSnapshot snapshot, EmzCommitPlan plan, ExternalCommandData commandData, RevitTelemetryReporter telemetryReporter)
    {
        var context = snapshot.Context;
        var config = context.Config;
        var autoMapping = config.AutoTagMapping
            ?? throw new InvalidOperationException("EMZ write-back: the tag mapping file did not load.");
        var settings = GlobalPlacementSettings.FromConfig(autoMapping.GlobalPlacementSettings, snapshot.ViewScale,
            config.GlobalSettings.LeaderAttachmentSides);
        var placement = EmzAutoHandleService.Resolve(
            new EmzSceneBuildResult(snapshot.Payload, snapshot.SiteBindings, snapshot.UnmeasuredCandidates, snapshot.UnsupportedHostCandidates),
            plan,
            snapshot.Frame,
            snapshot.VisualFrame,
            snapshot.TagSizes,
            context.PipelineModel,
            context.RawData.CollisionElements,
            context.RawData.ViewObstacles,
            snapshot.PreExistingTags,
            snapshot.CropBoundary,
            settings,
            config.SecondaryGroupLayout);

        EmzWriteBackSiteCounts counts = default;
        var run = AutoTagPipelineRunner.CommitAtomically(context, () =>
        {
            var (outcome, written) = EmzWriteBackService.Write(snapshot, placement);
            counts = written;
            return outcome;
        }, commandData, telemetryReporter);
        return (run, counts, placement.FailedCandidates.Count);
    }
}
