using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Safety;

/// <summary>
/// Remote safety switch snapshot from <c>GET api/v1/safety/status</c>; Features is keyed by
/// ribbon button id.
/// </summary>
public sealed record SafetyStatusData(
    [property: JsonPropertyName("pluginEnabled")] bool PluginEnabled,
    [property: JsonPropertyName("pluginTitle")] string? PluginTitle = null,
    [property: JsonPropertyName("pluginMessage")] string? PluginMessage = null,
    [property: JsonPropertyName("features")] IReadOnlyDictionary<string, SafetyFeatureStatus>? Features = null);

public sealed record SafetyFeatureStatus(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("title")] string? Title = null,
    [property: JsonPropertyName("message")] string? Message = null);

/// <summary>
/// Title and Message are empty when Allowed; Source names the rule that decided.
/// </summary>
public sealed record SafetyDecision(bool Allowed, string Title, string Message, string Source);

public interface ISafetySwitchService
{
    SafetyDecision GetDecision(string featureKey);

    void ScheduleRefresh();

    System.Threading.Tasks.Task<SafetyDecision> CheckAsync(string featureKey, System.Threading.CancellationToken cancellationToken = default);
}
