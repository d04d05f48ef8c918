using Galvoto.Client.Chat;

namespace Galvoto.Revit.Chat;

/// <summary>A message the user sent that the server has not returned yet; Failed when sending it failed.</summary>
public sealed record ChatPendingMessage(string ClientId, string Founder, string Body, DateTimeOffset CreatedAt, bool Failed = false);

/// <summary>
/// The signed-in account's conversation as last synced, plus the user's sends still on their way.
/// Every change raises <see cref="Changed"/>.
/// </summary>
public sealed class ChatInbox
{
    private readonly object _gate = new();
    /// <summary>The thread the inbox was made on (Revit's); Changed is raised there for the window.</summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private IReadOnlyList<ChatMessageDto> _messages = [];
    private IReadOnlyList<ChatPendingMessage> _pending = [];

    public event EventHandler? Changed;

    /// <summary>Email of the account the inbox belongs to; null when signed out.</summary>
    public string? Account { get; private set; }

    public ChatSyncState SyncState { get; private set; }

    /// <summary>Oldest first.</summary>
    public IReadOnlyList<ChatMessageDto> Messages => _messages;

    /// <summary>Founder messages not yet read, oldest first.</summary>
    public IReadOnlyList<ChatMessageDto> Unread => _messages.Where(message => message.IsFromFounder && message.ReadAt is null).ToList();

    public IReadOnlyList<ChatPendingMessage> Pending => _pending;

    /// <summary>Another account (or none) empties the inbox.</summary>
    public void SetAccount(string? account)
    {
        lock (_gate)
        {
            if (account == Account) return;
            Account = account;
            _messages = [];
            _pending = [];
            SyncState = ChatSyncState.NotYet;
        }

        OnChanged();
    }

    public void Synced(string? account, IReadOnlyList<ChatMessageDto> messages)
    {
        lock (_gate)
        {
            // A sync that finished after the account changed belongs to nobody on screen.
            if (account != Account) return;
            _messages = messages.OrderBy(message => message.CreatedAt).ToList();
            SyncState = ChatSyncState.Synced;
        }

        OnChanged();
    }

    public void SyncFailed(string? account)
    {
        lock (_gate)
        {
            if (account != Account) return;
            SyncState = ChatSyncState.Failed;
        }

        OnChanged();
    }

    /// <summary>Adds or replaces the pending entry with the same client id.</summary>
    public void SetPending(ChatPendingMessage pending)
    {
        lock (_gate)
            _pending = _pending.Where(entry => entry.ClientId != pending.ClientId).Append(pending).ToList();
        OnChanged();
    }

    /// <summary>The server accepted the send: the pending entry becomes a message.</summary>
    public void Delivered(string clientId, ChatMessageDto message)
    {
        lock (_gate)
        {
            _pending = _pending.Where(entry => entry.ClientId != clientId).ToList();
            if (_messages.All(existing => existing.Id != message.Id))
                _messages = _messages.Append(message).OrderBy(entry => entry.CreatedAt).ToList();
        }

        OnChanged();
    }

    private void OnChanged()
    {
        if (_context is null || _context == SynchronizationContext.Current)
            Changed?.Invoke(this, EventArgs.Empty);
        else
            _context.Post(_ => Changed?.Invoke(this, EventArgs.Empty), null);
    }
}
