/*
 * Sends usage events and error reports through the auth session manager and telemetry service,
 * stamping each with the session Id and pack version. Event methods build metadata with
 * RevitTelemetryContext and all go through TryRecordEvent, which blocks on the async call and
 * returns the Guid from the service, or null on failure. Error methods also block but discard
 * every failure. Aftercare updates run on the thread pool and refer to an event id returned
 * earlier.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Galvoto.Client.Auth;
using Galvoto.Client.Api;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Logging;
using Galvoto.Client.Telemetry;

namespace Galvoto.Revit.Telemetry;

public sealed class RevitTelemetryReporter
{
    private readonly IAuthSessionManager _sessionManager;
    private readonly ITelemetryService _telemetryService;
    /// <summary>
    /// Supplies the Id sent with every event and error, and the pack version put into metadata.
    /// </summary>
    private readonly GalvotoTelemetrySession _session;

    public RevitTelemetryReporter(IAuthSessionManager sessionManager, ITelemetryService telemetryService, GalvotoTelemetrySession session)
    {
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _telemetryService = telemetryService ?? throw new ArgumentNullException(nameof(telemetryService));
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public Guid? RecordAutoTagCompleted(
        UIApplication application,
        Document document,
        View? view,
        RuntimeGalvotoSettings? config,
        IReadOnlyDictionary<string, object?> data,
        int? elementCount)
    {
        return RecordTaggingRunCompleted("auto_tag_completed", application, document, view, config, data, elementCount);
    }

    public Guid? RecordTaggingRunCompleted(
        string eventName,
        UIApplication application,
        Document document,
        View? view,
        RuntimeGalvotoSettings? config,
        IReadOnlyDictionary<string, object?> data,
        int? elementCount)
    {
        // Blank names are rejected before any metadata is built or any call is made.
        if (string.IsNullOrWhiteSpace(eventName))
        {
            throw new ArgumentException("Event name is required.", nameof(eventName));
        }

        return TryRecordEvent(
            eventName,
            data,
            RevitTelemetryContext.BuildMetadata(application, document, view, config, _session.PackVersion, elementCount));
    }

    public Guid? RecordAutoDimensionCompleted(
        UIApplication application,
        Document document,
        View? view,
        RuntimeGalvotoSettings? config,
        IReadOnlyDictionary<string, object?> data,
        int elementCount)
    {
        return TryRecordEvent(
            "auto_dimension_completed",
            data,
            RevitTelemetryContext.BuildMetadata(application, document, view, config, _session.PackVersion, elementCount));
    }

    public Guid? RecordAutoDimensionCancelled(
        UIApplication application,
        Document document,
        View? view,
        RuntimeGalvotoSettings? config,
        IReadOnlyDictionary<string, object?> data,
        int elementCount)
    {
        return TryRecordEvent(
            "auto_dimension_cancelled",
            data,
            RevitTelemetryContext.BuildMetadata(application, document, view, config, _session.PackVersion, elementCount));
    }

    public bool TryRecordCutDuctUsageSummary(
        UIApplication application,
        Document document,
        View? view,
        IReadOnlyDictionary<string, object?> data)
    {
        // runCount becomes the elementCount, clamped to int range: a stored long of 3,000,000,000
        // is sent as 2,147,483,647. Config is passed as null, so configHash and ruleCount are
        // null.
        var runCount = ReadCounter(data, "runCount");
        return TryRecordEvent(
            "cut_duct_usage_summary",
            data,
            RevitTelemetryContext.BuildMetadata(
                application,
                document,
                view,
                null,
                _session.PackVersion,
                runCount > int.MaxValue ? int.MaxValue : (int)runCount)).HasValue;
    }

    public bool TryRecordConnectConduitsUsageSummary(
        UIApplication application,
        Document document,
        View? view,
        IReadOnlyDictionary<string, object?> data)
    {
        var runCount = ReadCounter(data, "runCount");
        return TryRecordEvent(
            "connect_conduits_usage_summary",
            data,
            RevitTelemetryContext.BuildMetadata(application, document, view, null, _session.PackVersion, runCount > int.MaxValue ? int.MaxValue : (int)runCount)).HasValue;
    }

    public bool TryRecordAlignUsageSummary(
        UIApplication application,
        Document document,
        View? view,
        IReadOnlyDictionary<string, object?> data)
    {
        // Align reports successCount, not runCount, as its element count.
        var runCount = ReadCounter(data, "successCount");
        return TryRecordEvent(
            "align_usage_summary",
            data,
            RevitTelemetryContext.BuildMetadata(application, document, view, null, _session.PackVersion, runCount > int.MaxValue ? int.MaxValue : (int)runCount)).HasValue;
    }

    public Task RecordTagAftercareInBackground(
        Guid eventId,
        TelemetryAftercareUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        // These checks run synchronously, so bad arguments throw to the caller instead of faulting
        // the returned task.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (eventId == Guid.Empty)
        {
            throw new ArgumentException("Telemetry event ID cannot be empty.", nameof(eventId));
        }

        // The update's own failures never fault the returned task: sign-out is ignored and other
        // errors, cancellation included, go to the trail.
        return Task.Run(async () =>
        {
            try
            {
                await _sessionManager.ExecuteAuthorizedAsync(
                    accessToken => _telemetryService.UpdateTaggingRunAftercareAsync(
                        accessToken,
                        eventId,
                        request,
                        cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (SessionEndedException)
            {
                // Signed-out users do not send usage.
            }
            catch (Exception exception)
            {
                Trail.Fail("Telemetry.TagAftercare", exception);
            }
        });
    }

    private static long ReadCounter(IReadOnlyDictionary<string, object?> data, string key)
    {
        // Only boxed int or long values count; a missing key, null or any other type, such as
        // double, reads as 0.
        return data.TryGetValue(key, out var rawValue) && rawValue is not null
            ? rawValue switch
            {
                int intValue => intValue,
                long longValue => longValue,
                _ => 0
            }
            : 0;
    }

    public void RecordError(
        string severity,
        Exception exception,
        string pipelineStage,
        UIApplication application,
        Document? document,
        View? view,
        RuntimeGalvotoSettings? config)
    {
        try
        {
            // The context is built inside the try, so metadata failures are swallowed as well.
            var context = RevitTelemetryContext.BuildErrorContext(pipelineStage, application, document, view, config, _session.PackVersion);
            // GetAwaiter().GetResult() blocks the calling thread until the error report finishes.
            _sessionManager.RunAuthorizedAsync(
                    accessToken => _telemetryService.RecordErrorAsync(
                        accessToken,
                        _session.Id,
                        severity,
                        exception,
                        context))
                .GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Telemetry must never disrupt the user's workflow.
        }
    }

    public void RecordError(
        string severity,
        Exception exception,
        IReadOnlyDictionary<string, object?> context)
    {
        try
        {
            // A fresh copy leaves the caller's dictionary untouched and lets the version be added
            // even when the context is null or read-only.
            var enrichedContext = new Dictionary<string, object?>();
            if (context is not null)
            {
                foreach (var kvp in context)
                {
                    enrichedContext[kvp.Key] = kvp.Value;
                }
            }
            TelemetryVersionMetadata.Add(enrichedContext, _session.PackVersion);

            _sessionManager.RunAuthorizedAsync(
                    accessToken => _telemetryService.RecordErrorAsync(
                        accessToken,
                        _session.Id,
                        severity,
                        exception,
                        enrichedContext))
                .GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Telemetry must never disrupt the user's workflow.
        }
    }

    private void RecordEvent(string type, IReadOnlyDictionary<string, object?> data, IReadOnlyDictionary<string, object?> metadata)
    {
        TryRecordEvent(type, data, metadata);
    }

    private Guid? TryRecordEvent(string type, IReadOnlyDictionary<string, object?> data, IReadOnlyDictionary<string, object?> metadata)
    {
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the SessionEndedException catch below matches directly.
            return _sessionManager.ExecuteAuthorizedAsync(
                    accessToken => _telemetryService.RecordEventAsync(
                        accessToken,
                        _session.Id,
                        type,
                        data,
                        metadata))
                .GetAwaiter().GetResult();
        }
        catch (SessionEndedException)
        {
            // Signed-out users do not send usage; callers keep weekly summaries pending.
            return null;
        }
        catch (Exception exception)
        {
            // The trail stage names the event type, for example
            // "Telemetry.RecordEvent.align_usage_summary".
            Trail.Fail($"Telemetry.RecordEvent.{type}", exception);
            return null;
        }
    }
}
