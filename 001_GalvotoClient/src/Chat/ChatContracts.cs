using System;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Chat;

/// <summary>
/// Request payload for <c>POST /api/v1/chat/{founder}/messages</c>.
/// </summary>
/// <param name="Body">The message text.</param>
/// <param name="ClientId">A per-message identifier supplied by the client.</param>
public sealed record SendChatMessageRequest(
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("clientId")] string ClientId);

/// <summary>
/// Request payload for <c>POST /api/v1/chat/{founder}/read</c>, marking everything up to
/// and including <paramref name="Through"/> as read.
/// </summary>
public sealed record MarkChatReadRequest(
    [property: JsonPropertyName("through")] DateTimeOffset Through);

/// <summary>
/// The envelope data payload of <c>POST .../read</c>; carries no information beyond success.
/// </summary>
public sealed record MarkChatReadData;
