/*
 * Supplies compile-time System.Text.Json metadata for the telemetry, error report, bug report and
 * chat payloads the client sends, and for the ApiResponse wrappers it reads back, so these types
 * serialize without runtime reflection.
 */
namespace Galvoto.Client.Api;

// Web defaults give camelCase property names, and case-insensitive matching lets responses bind
// whatever their casing. Metadata mode generates type info only, with no fast-path writer. Only
// the listed root types and the types reachable from them get metadata, so any new request body or
// ApiResponse<T> shape must be registered here before it is serialized through this context.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    System.Text.Json.JsonSerializerDefaults.Web,
    PropertyNameCaseInsensitive = true,
    GenerationMode = System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
[System.Text.Json.Serialization.JsonSerializable(typeof(TelemetryEvent))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<System.Collections.Generic.List<TelemetryIngestedEventData>>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TelemetryFeedbackUpdateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<TelemetryFeedbackUpdateData>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TelemetryAftercareUpdateRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<TelemetryAftercareUpdateData>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ErrorReportRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<ErrorReportData>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BugReportRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<BugReportData>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<Chat.ChatInboxData>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Chat.SendChatMessageRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<Chat.ChatMessageDto>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(Chat.MarkChatReadRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ApiResponse<Chat.MarkChatReadData>))]
internal sealed partial class GalvotoApiJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}
