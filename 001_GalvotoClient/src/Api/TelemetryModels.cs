using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Api;

/// <summary>
/// Local telemetry event payload.
/// </summary>
public sealed record TelemetryEvent(
    [property: JsonPropertyName("sessionId")] System.Guid SessionId,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("timestamp")] System.DateTimeOffset Timestamp,
    [property: JsonPropertyName("data")] IReadOnlyDictionary<string, object> Data,
    [property: JsonPropertyName("metadata")] IReadOnlyDictionary<string, object> Metadata);

/// <summary>
/// Batch request: { "events": [...] }.
/// </summary>
public sealed record TelemetryBatchRequest(
    [property: JsonPropertyName("events")] IReadOnlyList<TelemetryEvent> Events);

/// <summary>
/// Backend response body for an ingested event.
/// </summary>
public sealed record TelemetryIngestedEventData(
    [property: JsonPropertyName("id")] System.Guid Id);

/// <summary>
/// Request body for an event feedback update.
/// </summary>
public sealed record TelemetryFeedbackUpdateRequest(
    [property: JsonPropertyName("rating")] string Rating,
    [property: JsonPropertyName("reasons")] IReadOnlyList<string> Reasons,
    [property: JsonPropertyName("otherNote")] string? OtherNote);

/// <summary>
/// Stored feedback payload.
/// </summary>
public sealed record TelemetryFeedbackRecord(
    [property: JsonPropertyName("rating")] string Rating,
    [property: JsonPropertyName("reasons")] IReadOnlyList<string> Reasons,
    [property: JsonPropertyName("otherNote")] string? OtherNote,
    [property: JsonPropertyName("updatedAt")] System.DateTimeOffset UpdatedAt);

/// <summary>
/// Backend response body for an event feedback update.
/// </summary>
public sealed record TelemetryFeedbackUpdateData(
    [property: JsonPropertyName("id")] System.Guid Id,
    [property: JsonPropertyName("feedback")] TelemetryFeedbackRecord Feedback);
