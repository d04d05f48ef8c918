using System;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Chat;

/// <summary>
/// A single message exchanged with the founder. <c>Sender</c> is <c>"user"</c> when the
/// user sent the message and <c>"founder"</c> when the founder replied; <see cref="ReadAt"/>
/// is null until the message has been read.
/// </summary>
public sealed record ChatMessageDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("founder")] string Founder,
    [property: JsonPropertyName("sender")] string Sender,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("readAt")] DateTimeOffset? ReadAt,
    [property: JsonPropertyName("clientId")] string? ClientId = null)
{
    /// <summary>
    /// Sender is compared exactly against these values. Any other value, including a differently
    /// cased one, leaves IsFromFounder false.
    /// </summary>
    public const string FromUser = "user";
    public const string FromFounder = "founder";

    /// <summary>True when the founder sent this message (a reply to the user).</summary>
    [JsonIgnore]
    public bool IsFromFounder => Sender == FromFounder;
}
