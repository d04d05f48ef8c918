using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvoto.Client.Chat;

namespace Galvoto.Client.Api;

[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    PropertyNameCaseInsensitive = true,
    GenerationMode = JsonSourceGenerationMode.Metadata)]
[JsonSerializable(typeof(TelemetryEvent))]
[JsonSerializable(typeof(ApiResponse<List<TelemetryIngestedEventData>>))]
[JsonSerializable(typeof(TelemetryFeedbackUpdateRequest))]
[JsonSerializable(typeof(ApiResponse<TelemetryFeedbackUpdateData>))]
[JsonSerializable(typeof(TelemetryAftercareUpdateRequest))]
[JsonSerializable(typeof(ApiResponse<TelemetryAftercareUpdateData>))]
[JsonSerializable(typeof(ErrorReportRequest))]
[JsonSerializable(typeof(ApiResponse<ErrorReportData>))]
[JsonSerializable(typeof(BugReportRequest))]
[JsonSerializable(typeof(ApiResponse<BugReportData>))]
[JsonSerializable(typeof(ApiResponse<ChatInboxData>))]
[JsonSerializable(typeof(SendChatMessageRequest))]
[JsonSerializable(typeof(ApiResponse<ChatMessageDto>))]
[JsonSerializable(typeof(MarkChatReadRequest))]
[JsonSerializable(typeof(ApiResponse<MarkChatReadData>))]
internal sealed partial class GalvotoApiJsonContext : JsonSerializerContext;
