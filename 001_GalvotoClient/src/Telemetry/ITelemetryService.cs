using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Telemetry;

public interface ITelemetryService
{
    Task<Guid> RecordEventAsync(string accessToken, Guid sessionId, string type, IReadOnlyDictionary<string, object?> data, IReadOnlyDictionary<string, object?> metadata, CancellationToken cancellationToken = default);

    Task<TelemetryFeedbackUpdateData> UpdateTaggingRunFeedbackAsync(string accessToken, Guid eventId, TelemetryFeedbackUpdateRequest request, CancellationToken cancellationToken = default);

    Task<TelemetryAftercareUpdateData> UpdateTaggingRunAftercareAsync(string accessToken, Guid eventId, TelemetryAftercareUpdateRequest request, CancellationToken cancellationToken = default);

    Task RecordErrorAsync(string accessToken, Guid sessionId, string severity, Exception exception, IReadOnlyDictionary<string, object?> context, CancellationToken cancellationToken = default);

    Task<BugReportData> SubmitBugReportAsync(string accessToken, BugReportRequest request, CancellationToken cancellationToken = default);
}
