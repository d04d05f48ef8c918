using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Galvoto.Client.Chat;

/// <summary>
/// The envelope data payload of <c>GET /api/v1/chat</c> — the conversation, oldest first.
/// </summary>
public sealed record ChatInboxData(
    [property: JsonPropertyName("messages")] IReadOnlyList<ChatMessageDto> Messages);
