#nullable enable annotations

namespace Galvoto.Client.Api;

/// <param name="Placed">Members newly placed during the observation window.</param>
/// <param name="Untouched">Missing members the designer left untouched.</param>
/// <param name="Moved">Found members the designer moved.</param>
/// <param name="Deleted">Found members the designer deleted.</param>
/// <param name="WholeRunUndone">True when the designer undid the whole run away.</param>
/// <param name="SecondsUntilFirstTouch">Seconds from the terminal frame to the first observed edit, when any.</param>
/// <param name="SecondsObserved">Seconds the host watched for edits after the terminal frame.</param>
/// <param name="EndReason">Why the watch ended.</param>
public sealed record TelemetryAftercareUpdateRequest(
    [property: global::System.Text.Json.Serialization.JsonPropertyName("placed")] int Placed,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("untouched")] int Untouched,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("moved")] int Moved,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("deleted")] int Deleted,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("wholeRunUndone")] bool WholeRunUndone,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("secondsUntilFirstTouch")] int SecondsUntilFirstTouch,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("secondsObserved")] int SecondsObserved,
    [property: global::System.Text.Json.Serialization.JsonPropertyName("endReason")] string EndReason);
