/*
 * Reports a parameter sync usage event to the telemetry service without blocking the caller.
 * RecordUsed packs the operation and section count together with Revit context metadata.
 * RecordEvent then sends the event on a thread-pool task through the session manager, which
 * supplies the access token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Galvoto.Client.Auth;
using Galvoto.Client.Telemetry;
using Galvoto.Revit.Telemetry;

namespace Galvoto.Revit.ParameterSync;

internal sealed class ParameterSyncTelemetryReporter : IParameterSyncTelemetryReporter
{
    private readonly IAuthSessionManager _sessionManager;
    private readonly ITelemetryService _telemetryService;
    private readonly GalvotoTelemetrySession _session;

    public ParameterSyncTelemetryReporter(
        IAuthSessionManager sessionManager,
        ITelemetryService telemetryService,
        GalvotoTelemetrySession session)
    {
        _sessionManager = sessionManager;
        _telemetryService = telemetryService;
        _session = session;
    }

    public void RecordUsed(
        UIApplication application,
        Document? document,
        View? view,
        ParameterSyncUsedTelemetryData data)
    {
        Dictionary<string, object?> eventData = new()
        {
            ["operation"] = data.Operation,
            ["sectionCount"] = data.SectionCount,
        };
        // Passes null for two of the metadata inputs; the pack version comes from the injected
        // telemetry session.
        IReadOnlyDictionary<string, object?> metadata = RevitTelemetryContext.BuildMetadata(application, document, view, null, _session.PackVersion, null);
        RecordEvent("parameter_sync_used", eventData, metadata);
    }

    private void RecordEvent(string type, IReadOnlyDictionary<string, object?> data, IReadOnlyDictionary<string, object?> metadata)
    {
        // Fire-and-forget: the task is discarded, and inside it the async call is waited on
        // synchronously, so only the pool thread waits.
        _ = Task.Run(() =>
        {
            // Every exception is swallowed, so a telemetry or sign-in failure never reaches the
            // caller.
            try
            {
                _sessionManager.ExecuteAuthorizedAsync(accessToken =>
                    _telemetryService.RecordEventAsync(accessToken, _session.Id, type, data, metadata))
                    .GetAwaiter()
                    .GetResult();
            }
            catch (Exception)
            {
            }
        });
    }
}
