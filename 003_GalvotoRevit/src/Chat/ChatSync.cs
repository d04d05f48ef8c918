using Galvoto.Client.Auth;
using Galvoto.Client.Chat;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Chat;

/// <summary>
/// Keeps <see cref="Inbox"/> in step with the server: polls the conversation while the pack is
/// loaded, and sends, retries and marks read for the chat window.
/// </summary>
public sealed class ChatSync : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    private readonly IAuthSessionManager _sessionManager;
    private readonly IChatService _chatService;
    private readonly object _gate = new();
    private Timer? _timer;
    private bool _disposed;

    public ChatSync(IAuthSessionManager sessionManager, IChatService chatService, ChatInbox inbox)
    {
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        _chatService = chatService ?? throw new ArgumentNullException(nameof(chatService));
        Inbox = inbox ?? throw new ArgumentNullException(nameof(inbox));
    }

    public ChatInbox Inbox { get; }

    /// <summary>Starts polling; the first refresh runs at once, off the calling thread.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _timer is not null) return;
            _timer = new Timer(_ => _ = RefreshNowAsync(), null, TimeSpan.Zero, PollInterval);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Points the inbox at whoever is signed in now.</summary>
    public void UseSignedInAccount()
    {
        Inbox.SetAccount(_sessionManager.IsAuthenticated ? _sessionManager.Current?.User?.Email ?? string.Empty : null);
    }

    /// <summary>True when the conversation was read from the server.</summary>
    public async Task<bool> RefreshNowAsync()
    {
        UseSignedInAccount();
        var account = Inbox.Account;
        if (account is null) return false;

        try
        {
            var messages = await _sessionManager
                .ExecuteAuthorizedAsync(token => _chatService.GetMessagesAsync(token))
                .ConfigureAwait(false);
            Inbox.Synced(account, messages);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"Chat: refreshing messages failed: {ex.Message}");
            Inbox.SyncFailed(account);
            return false;
        }
    }

    public Task SendAsync(string founder, string body)
    {
        var pending = new ChatPendingMessage(Guid.NewGuid().ToString("N"), founder, body, DateTimeOffset.UtcNow);
        return DeliverAsync(pending);
    }

    /// <summary>Sends a failed message again; any other client id is ignored.</summary>
    public Task RetryAsync(string clientId)
    {
        var pending = Inbox.Pending.FirstOrDefault(entry => entry.ClientId == clientId && entry.Failed);
        return pending is null ? Task.CompletedTask : DeliverAsync(pending with { Failed = false });
    }

    /// <summary>Marks the founder's thread read through its newest message.</summary>
    public async Task MarkReadAsync(string founder)
    {
        var newest = Inbox.Messages.LastOrDefault(message => message.Founder == founder && message.IsFromFounder && message.ReadAt is null);
        if (newest is null) return;

        try
        {
            await _sessionManager
                .RunAuthorizedAsync(token => _chatService.MarkReadAsync(token, founder, newest.CreatedAt))
                .ConfigureAwait(false);
            await RefreshNowAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"Chat: marking messages read failed: {ex.Message}");
        }
    }

    private async Task DeliverAsync(ChatPendingMessage pending)
    {
        Inbox.SetPending(pending);
        try
        {
            var message = await _sessionManager
                .ExecuteAuthorizedAsync(token => _chatService.SendAsync(token, pending.Founder, pending.Body, pending.ClientId))
                .ConfigureAwait(false);
            Inbox.Delivered(pending.ClientId, message);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"Chat: sending a message failed: {ex.Message}");
            Inbox.SetPending(pending with { Failed = true });
        }
    }
}
