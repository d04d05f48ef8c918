using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Emz;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Emz;

/// <summary>
/// The emz.* data for a button click, appended onto the per-button
/// pipeline data. <see cref="Data"/> is the additive payload that always ships; <see
/// cref="PlaygroundMs"/> is captured for the always-on run-log record but excluded by
/// contract from the analytics event.
/// </summary>
internal sealed class EmzTelemetry
{
    private readonly Dictionary<string, object?> _data = new();

    public IReadOnlyDictionary<string, object?> Data => _data;

    /// <summary>
    /// The time the playground froze the user's layout, in milliseconds; 0 before the
    /// playground has run. Shown on the always-on best-effort run-log record; not part of
    /// <see cref="Data"/> and so never in the analytics event.
    /// </summary>
    public long PlaygroundMs { get; private set; }

    /// <summary>Builds the Scene-phase fields once the snapshot resolves.</summary>
    public static EmzTelemetry Scene(EmzSessionSnapshot snapshot, ElementSelection selection, long prepMs)
    {
        var telemetry = new EmzTelemetry();
        var data = telemetry._data;
        data["emzSelected"] = selection.Count;
        data["emzSelectedLinked"] =
            selection.LinkedByInstance.Values.Sum(keys => keys.Count);
        data["emzStackedHidden"] = snapshot.Context.RawData.StackedCopies.Count;
        data["emzSites"] = snapshot.Payload.Sites.Count;
        data["emzStandardCandidates"] = snapshot.StandardCandidates.Count;
        data["emzEmzCandidates"] = snapshot.EmzCandidates.Count;
        data["emzUnmeasured"] = snapshot.UnmeasuredCandidates.Count;
        data["emzUnsupportedHosts"] = snapshot.UnsupportedHostCandidates.Count;
        // The view-drawing mirror's outcome and capture time.
        data["emzViewDrawingMode"] = snapshot.Drawing.Mode.ToString();
        // The cast truncates the capture time toward zero, so 12.9 ms records as 12.
        data["emzViewDrawingMs"] = (long)snapshot.Drawing.CaptureMs;
        data["emzPrepMs"] = prepMs;
        return telemetry;
    }

    /// <summary>Records the playground's outcome, re-sampled after Done so a mid-drag sync folds in.</summary>
    public void Playground(EmzScenePayload payload, EmzCommitPlan plan, long playgroundMs, int signInRetries)
    {
        PlaygroundMs = playgroundMs;
        // Each key is assigned, not added to, so a re-sample after Done replaces the earlier
        // figures instead of doubling them.
        _data["emzPlaygroundMs"] = playgroundMs;
        _data["emzSignInRetries"] = signInRetries;
        _data["emzUserPlaced"] = plan.Placed.Count;
        _data["emzAutoHandleRequested"] = plan.AutoHandleSiteIds.Count;
        _data["emzDeleted"] = plan.SuppressedSiteIds.Count;
        _data["emzUnready"] = plan.UnreadySiteIds.Count;
        var layoutEdits = EmzLayoutEdits.Count(payload.Sites, plan);
        _data["emzLanes"] = layoutEdits.Lanes;
        _data["emzPlacedByLane"] = layoutEdits.ByLane;
        _data["emzPlacedEditedFromLane"] = layoutEdits.EditedFromLane;
        _data["emzPlacedByHand"] = layoutEdits.ByHand;
        _data["emzStandardAsSuggested"] = layoutEdits.StandardAsSuggested;
        _data["emzStandardEdited"] = layoutEdits.StandardEdited;
        _data["emzStandardMoved"] = layoutEdits.StandardMoved;
        _data["emzStandardRotated"] = layoutEdits.StandardRotated;
        _data["emzStandardLeaderChanged"] = layoutEdits.StandardLeaderChanged;
    }

    /// <summary>A cancelled session never reached write-back, so those fields stay zero.</summary>
    public void Cancelled(long playgroundMs, int signInRetries)
    {
        // Only these two keys are written, so plan and write-back keys stay absent from Data
        // unless an earlier call set them.
        PlaygroundMs = playgroundMs;
        _data["emzPlaygroundMs"] = playgroundMs;
        _data["emzSignInRetries"] = signInRetries;
    }

    /// <summary>Records the committed write's outcome per Site.</summary>
    public void WriteBack(EmzWriteBackSiteCounts written, int unplaced, long writeBackMs)
    {
        _data["emzWrittenPlaced"] = written.AutoTagged;
        _data["emzWrittenAutoHandled"] = written.AutoAssigned;
        _data["emzWrittenFailed"] = written.Failed;
        // Taken from the caller rather than derived from the written counts, so it need not equal
        // any difference of them.
        _data["emzUnplaced"] = unplaced;
        _data["emzWriteBackMs"] = writeBackMs;
    }
}
