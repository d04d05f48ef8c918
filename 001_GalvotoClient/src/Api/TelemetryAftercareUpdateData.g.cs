#nullable enable annotations

namespace Galvoto.Client.Api;

public sealed record TelemetryAftercareUpdateData(
    [property: global::System.Text.Json.Serialization.JsonPropertyName("id")] global::System.Guid Id);
