/*
 * Sends authenticated telemetry to the API: usage events, feedback and aftercare updates for an
 * event already recorded, error reports built from an exception, and bug reports. Each method
 * validates its arguments before any request is made. Where a method builds the payload itself, it
 * stamps the time from the injected time provider. The event and update methods check that the
 * response matches what was sent. RecordEventAsync returns the server's event ID, which the two
 * update methods take to address that event.
 */
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Telemetry;

public sealed class TelemetryService : ITelemetryService
{
    private const string TelemetryPath = "api/v1/telemetry";
    private const string ErrorPath = "api/v1/telemetry/errors";
    private const string BugReportPath = "api/v1/telemetry/bug-reports";
    private readonly IGalvotoApiClient _apiClient;
    private readonly TimeProvider _timeProvider;

    public TelemetryService(IGalvotoApiClient apiClient, TimeProvider? timeProvider = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        // An injected TimeProvider lets tests fix the timestamps; without one, the system clock is
        // used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<Guid> RecordEventAsync(string accessToken, Guid sessionId, string type, IReadOnlyDictionary<string, object?> data, IReadOnlyDictionary<string, object?> metadata, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) { throw new ArgumentException("Access token cannot be empty.", nameof(accessToken)); }
        if (sessionId == Guid.Empty) { throw new ArgumentException("Session ID cannot be empty.", nameof(sessionId)); }
        if (string.IsNullOrWhiteSpace(type)) { throw new ArgumentException("Telemetry event type cannot be empty.", nameof(type)); }

        // Null data or metadata become empty dictionaries and the type is trimmed, so " run " is
        // sent as "run".
        var request = new TelemetryEvent(
            sessionId,
            type.Trim(),
            _timeProvider.GetUtcNow(),
            data ?? new Dictionary<string, object?>(),
            metadata ?? new Dictionary<string, object?>());
        var ingestedEvents = await _apiClient.PostAsync<TelemetryEvent, List<TelemetryIngestedEventData>>(
            TelemetryPath,
            request,
            accessToken,
            cancellationToken).ConfigureAwait(false);
        // The upload counts as failed unless exactly one event with a non-empty ID comes back. An
        // empty list or two entries both throw, even though the request itself succeeded.
        if (ingestedEvents.Count != 1 || ingestedEvents[0].Id == Guid.Empty)
        {
            throw new InvalidOperationException("Telemetry event upload succeeded without returning one valid event ID. Retry the operation.");
        }
        return ingestedEvents[0].Id;
    }

    public async Task<TelemetryFeedbackUpdateData> UpdateTaggingRunFeedbackAsync(string accessToken, Guid eventId, TelemetryFeedbackUpdateRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) { throw new ArgumentException("Access token cannot be empty.", nameof(accessToken)); }
        if (eventId == Guid.Empty) { throw new ArgumentException("Telemetry event ID cannot be empty.", nameof(eventId)); }
        Guard.ThrowIfNull(request, nameof(request));
        // With eventId in D format this gives api/v1/telemetry/ followed by the 36-character ID
        // and /feedback.
        var path = $"{TelemetryPath}/{eventId:D}/feedback";
        var response = await _apiClient.PatchAsync<TelemetryFeedbackUpdateRequest, TelemetryFeedbackUpdateData>(path, request, accessToken, cancellationToken).ConfigureAwait(false);
        // The returned ID must echo the requested one; a mismatch throws instead of returning data
        // for another event.
        if (response.Id != eventId) { throw new InvalidOperationException("The feedback response did not match the requested telemetry event. Retry the operation."); }
        return response;
    }

    public async Task<TelemetryAftercareUpdateData> UpdateTaggingRunAftercareAsync(string accessToken, Guid eventId, TelemetryAftercareUpdateRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) { throw new ArgumentException("Access token cannot be empty.", nameof(accessToken)); }
        if (eventId == Guid.Empty) { throw new ArgumentException("Telemetry event ID cannot be empty.", nameof(eventId)); }
        Guard.ThrowIfNull(request, nameof(request));
        // Same path scheme as feedback, ending in /aftercare.
        var path = $"{TelemetryPath}/{eventId:D}/aftercare";
        var response = await _apiClient.PatchAsync<TelemetryAftercareUpdateRequest, TelemetryAftercareUpdateData>(path, request, accessToken, cancellationToken).ConfigureAwait(false);
        if (response.Id != eventId) { throw new InvalidOperationException("The aftercare response did not match the requested telemetry event. Retry the operation."); }
        return response;
    }

    public async Task RecordErrorAsync(string accessToken, Guid sessionId, string severity, Exception exception, IReadOnlyDictionary<string, object?> context, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) { throw new ArgumentException("Access token cannot be empty.", nameof(accessToken)); }
        if (sessionId == Guid.Empty) { throw new ArgumentException("Session ID cannot be empty.", nameof(sessionId)); }
        if (string.IsNullOrWhiteSpace(severity)) { throw new ArgumentException("Severity cannot be empty.", nameof(severity)); }
        Guard.ThrowIfNull(exception, nameof(exception));

        // FullName can be null for some types, so Name is the fallback. ToString carries the
        // message, the stack trace and the inner exception chain, while BuildInnerException adds
        // only the direct inner exception as structured fields.
        var request = new ErrorReportRequest(sessionId, severity.Trim(), _timeProvider.GetUtcNow(), exception.GetType().FullName ?? exception.GetType().Name, exception.Message, exception.ToString(), BuildInnerException(exception.InnerException), context ?? new Dictionary<string, object?>());
        // The response is deserialized but not used.
        await _apiClient.PostAsync<ErrorReportRequest, ErrorReportData>(ErrorPath, request, accessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BugReportData> SubmitBugReportAsync(string accessToken, BugReportRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) { throw new ArgumentException("Access token cannot be empty.", nameof(accessToken)); }
        Guard.ThrowIfNull(request, nameof(request));
        // The session ID is checked inside the request, so the exception names the request
        // parameter.
        if (request.SessionId == Guid.Empty) { throw new ArgumentException("Session ID cannot be empty.", nameof(request)); }
        return await _apiClient.PostAsync<BugReportRequest, BugReportData>(BugReportPath, request, accessToken, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when there is no inner exception; the stack trace is null for an exception that
    /// was never thrown.
    /// </summary>
    private static object? BuildInnerException(Exception? exception)
    {
        return exception is null
            ? null
            : new Dictionary<string, object?>
            {
                ["type"] = exception.GetType().FullName ?? exception.GetType().Name,
                ["message"] = exception.Message,
                ["stackTrace"] = exception.StackTrace
            };
    }
}
