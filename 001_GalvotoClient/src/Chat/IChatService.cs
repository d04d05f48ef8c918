using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Client.Chat;

/// <summary>
/// Communicates with the founder over the Galvoto Add-in API.
/// </summary>
public interface IChatService
{
    /// <summary>Gets the conversation, oldest first.</summary>
    Task<IReadOnlyList<ChatMessageDto>> GetMessagesAsync(string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a message to the founder, tagged with the given
    /// <paramref name="clientId"/>.
    /// </summary>
    Task<ChatMessageDto> SendAsync(string accessToken, string founder, string body, string clientId, CancellationToken cancellationToken = default);

    /// <summary>Marks everything up to and including <paramref name="through"/> as read.</summary>
    Task MarkReadAsync(string accessToken, string founder, System.DateTimeOffset through, CancellationToken cancellationToken = default);
}
