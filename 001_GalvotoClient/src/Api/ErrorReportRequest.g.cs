#nullable enable annotations

namespace Galvoto.Client.Api;

/// <param name="SessionId">Session this error belongs to.</param>
/// <param name="Severity">Stored for triage but not exposed by this endpoint: "native-crash" | "managed-crash" | "revit-exception".</param>
/// <param name="Context">Free-form context object (product, version, vendor, place, IOException.*, exitCode, signal, exception.*, faultingModule, etc.).</param>
public sealed record ErrorReportRequest(
    [property: global::System.Text.Json.Serialization.JsonPropertyName("sessionId")] global::System.Guid SessionId,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("severity")] string Severity,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("timestamp")] global::System.DateTimeOffset Timestamp,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("errorType")] string ErrorType,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("errorMessage")] string ErrorMessage,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("stackTrace")] string? StackTrace = null,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("innerException")] object? InnerException = null,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("context")] global::System.Collections.Generic.IReadOnlyDictionary<string, object>? Context = null);
