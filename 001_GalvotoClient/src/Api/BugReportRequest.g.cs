#nullable enable annotations

namespace Galvoto.Client.Api;

/// <param name="SessionId">Session this bug report belongs to.</param>
/// <param name="PackVersion">Active data-pack version, or "(none)".</param>
/// <param name="TrailLogTail">Last bounded tail of the step trail log.</param>
/// <param name="HostLogTail">Last bounded tail of the driving host's log.</param>
/// <param name="Note">Optional note the designer added.</param>
public sealed record BugReportRequest(
    [property: global::System.Text.Json.Serialization.JsonPropertyName("sessionId")] global::System.Guid SessionId,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("timestamp")] global::System.DateTimeOffset Timestamp,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("pluginVersion")] string PluginVersion,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("packVersion")] string PackVersion,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("revitVersion")] string RevitVersion,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("osVersion")] string OsVersion,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("trailLogTail")] string TrailLogTail,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("hostLogTail")] string HostLogTail,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("note")] string? Note = null);
