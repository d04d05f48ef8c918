#nullable enable annotations

namespace Galvoto.Client.Api;

public sealed record ErrorReportData(
    [property: global::System.Text.Json.Serialization.JsonPropertyName("id")] string Id);
