/*
 * Maps chat operations onto the API client. The conversation is read with one GET on the chat
 * path, while sending and marking read each POST a request record to a per-founder sub-path. Every
 * call passes the caller's access token and cancellation token straight through.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Chat;

/// <summary>
/// Implements chat operations exposed by the Galvoto API.
/// </summary>
public sealed class ChatService : IChatService
{
    private const string ChatPath = "api/v1/chat";

    private readonly IGalvotoApiClient _apiClient;

    public ChatService(IGalvotoApiClient apiClient)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
    }

    public async Task<System.Collections.Generic.IReadOnlyList<ChatMessageDto>> GetMessagesAsync(string accessToken, CancellationToken cancellationToken = default)
    {
        var inbox = await _apiClient
            .GetAsync<ChatInboxData>(ChatPath, accessToken, cancellationToken)
            .ConfigureAwait(false);

        // A null envelope payload and a payload without a message list both raise
        // GalvotoApiException, so callers never receive a null list.
        return inbox?.Messages ?? throw new GalvotoApiException("API response for 'api/v1/chat' did not contain a message list. The server response does not match the expected contract.");
    }

    public Task<ChatMessageDto> SendAsync(string accessToken, string founder, string body, string clientId, CancellationToken cancellationToken = default)
    {
        var request = new SendChatMessageRequest(body, clientId);
        // The founder is escaped as a data string, so a value such as "a/b" becomes "a%2Fb" and
        // stays a single path segment.
        return _apiClient.PostAsync<SendChatMessageRequest, ChatMessageDto>(
            ChatPath + "/" + Uri.EscapeDataString(founder) + "/messages", request, accessToken, cancellationToken);
    }

    public Task MarkReadAsync(string accessToken, string founder, System.DateTimeOffset through, CancellationToken cancellationToken = default)
    {
        var request = new MarkChatReadRequest(through);
        return _apiClient.PostAsync<MarkChatReadRequest, MarkChatReadData>(
            ChatPath + "/" + Uri.EscapeDataString(founder) + "/read", request, accessToken, cancellationToken);
    }
}
