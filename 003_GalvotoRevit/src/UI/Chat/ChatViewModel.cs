using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Galvoto.Client.Chat;
using Galvoto.Revit.Chat;

namespace Galvoto.Revit.UI.Chat;

/// <summary>
/// State for the in-app chat tab: which person you are talking to, what the thread
/// shows, and what state it is in.  The transport lives in <see cref="ChatSync"/> —
/// this class renders its inbox and forwards the user's actions.
/// </summary>
/// <remarks>
/// <para><b>The left rail is the founders, always.</b>  It lists everyone who can be
/// contacted; messages only update each row.</para>
///
/// <para><b>State machine.</b>  Loading until the first sync settles — a spinner, never
/// "no messages" for a connection that was only slow — then Ready (even the warm little
/// empty state), or Unreachable when the server could not be asked at all.  A thread
/// we already hold is shown immediately, so a later failed refresh does not wipe what
/// is on screen.</para>
/// </remarks>
public sealed class ChatViewModel : ObservableObject, IDisposable
{
    private readonly ChatSync _sync;
    private readonly ChatComposer _composer;
    private ContactViewModel _selected;
    private ThreadState _state;
    private string _account;

    // The thread as it currently sits on screen: which person, which calendar day, and
    // what was drawn.  The day is kept so that Today's row is recalculated when the day
    // turns — nothing else would, because nothing about a stored message changes.
    private string _shownFounder;
    private DateTime _shownOn;
    private IReadOnlyList<ThreadItem> _shownItems = Array.Empty<ThreadItem>();

    public ObservableCollection<ContactViewModel> Contacts { get; } = new ObservableCollection<ContactViewModel>();

    public ObservableCollection<object> Rows { get; } = new ObservableCollection<object>();

    public ChatViewModel(Galvoto.Revit.Chat.ChatSync sync)
    {
        _sync = sync ?? throw new ArgumentNullException(nameof(sync));

        foreach (var founder in Founder.All)
            Contacts.Add(new ContactViewModel(founder));

        // Founder.All must not be empty: Contacts[0] is the fallback here and in ContactFor.
        _composer = new ChatComposer(Contacts[0].Founder.Id);
        // Settle the account before taking it as the baseline. Otherwise the first Changed would
        // look like an account switch and reset the composer.
        _sync.UseSignedInAccount();
        _account = _sync.Inbox.Account;

        var latest = NewestMessage();
        if (latest is not null)
            _composer.OfferDefault(latest.Founder);

        _selected = ContactFor(_composer.FounderId);
        _state = DeriveState();
        _sync.Inbox.Changed += OnInboxChanged;
        // _shownFounder is still null, so this first paint counts as a thread switch and asks the
        // view to jump to the newest message.
        Rebuild();
    }

    /// <summary>Raised after the thread rows were rebuilt; says whether the view should
    /// jump to the newest message.</summary>
    public event EventHandler<RowsRebuiltEventArgs> RowsRebuilt;
    public event EventHandler SignedOut;

    /// <summary>The person whose thread is shown.  Picking someone else re-scopes the
    /// composer.</summary>
    public ContactViewModel Selected
    {
        get => _selected;
        set
        {
            // Selection goes through the composer. _selected only moves in ShowComposerFounder,
            // once the composer has taken the new founder.
            if (value is null || ReferenceEquals(value, _selected)) return;
            _composer.Pick(value.Founder.Id);
            ShowComposerFounder();
        }
    }

    public Founder SelectedFounder => _selected.Founder;

    /// <summary>Whether this founder publishes a WhatsApp number.</summary>
    public bool HasWhatsApp => SelectedFounder.WhatsAppNumber is not null;

    public string Draft
    {
        get => _composer.Draft;
        set
        {
            // Bindings can push null. It is stored as empty text, which also keeps CanSend false.
            value ??= "";
            if (value == _composer.Draft) return;
            _composer.Write(value);
            OnPropertyChanged(nameof(Draft));
            OnPropertyChanged(nameof(CanSend));
        }
    }

    public bool CanSend => !string.IsNullOrWhiteSpace(_composer.Draft);

    public ThreadState State
    {
        get => _state;
        private set
        {
            if (!SetProperty(ref _state, value)) return;
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    public bool IsLoading => _state == ThreadState.Loading;

    // Loading is a state of its own, not an absence of rows: a slow connection must
    // not be reported to the user as "no messages".
    public bool ShowEmpty => _state != ThreadState.Ready || Rows.Count == 0;

    public string EmptyTitle => _state switch
    {
        ThreadState.Loading => "Loading messages",
        ThreadState.Unreachable => "Messages could not load",
        _ => "Say hi to " + SelectedFounder.FirstName,
    };

    public string EmptyBody => _state switch
    {
        ThreadState.Loading => "",
        ThreadState.Unreachable => "Check your internet connection. Messages refresh on their own when you are back online, and you can still email us.",
        _ => SelectedFounder.FirstName + " reads every message and replies here. Ask about setup, tag families, or anything that is not working. You will get a notification in Revit when the reply arrives.",
    };

    /// <summary>Fetch the inbox now; when that succeeds, apply the default
    /// conversation.</summary>
    public async Task LoadAsync()
    {
        // A failed refresh leaves the current thread and selection as they are.
        if (await _sync.RefreshNowAsync())
            SelectDefault();
    }

    /// <summary>
    /// Send what is in the box.
    ///
    /// A blank draft returns immediately.  The draft is cleared before the call starts,
    /// so the box is already free while the message is on its way.
    /// </summary>
    public Task SendDraftAsync()
    {
        string body = _composer.Draft.Trim();
        // A whitespace-only draft is kept as typed and nothing is sent. Otherwise the trimmed text
        // is what goes out.
        if (body.Length == 0) return Task.CompletedTask;

        string founder = _composer.FounderId;
        Draft = "";
        return _sync.SendAsync(founder, body);
    }

    /// <summary>Try a failed message again; anything else is left alone.</summary>
    public Task RetryAsync(MessageRowViewModel row)
    {
        var pending = row.Pending;
        // Server rows and pending rows still in flight are ignored. A retry is addressed by
        // ClientId.
        return pending is { Failed: true } ? _sync.RetryAsync(pending.ClientId) : Task.CompletedTask;
    }

    /// <summary>Mark the thread on screen as read.</summary>
    public Task MarkSelectedReadAsync() => _sync.MarkReadAsync(SelectedFounder.Id);

    public void Dispose()
    {
        // The inbox holds a reference to this handler. Without unsubscribing, the sync would keep
        // this view model alive and keep repainting it.
        _sync.Inbox.Changed -= OnInboxChanged;
    }

    /// <summary>Repaint after a sync, a send, or an account switch.</summary>
    private void OnInboxChanged(object sender, EventArgs e)
    {
        if (_sync.Inbox.Account != _account)
        {
            // A different person (or nobody) is signed in: start the composer over.
            _account = _sync.Inbox.Account;
            _composer.Reset();
            ShowComposerFounder();
            OnPropertyChanged(nameof(Draft));
            OnPropertyChanged(nameof(CanSend));
            // On sign-out the rows are left untouched and no default is chosen. Listeners of
            // SignedOut take over from here.
            if (_account is null)
            {
                SignedOut?.Invoke(this, EventArgs.Empty);
                return;
            }
        }

        UpdateState();
        Rebuild();

        // Offered after every successful sync. The composer decides whether it still accepts a
        // default, so a thread the user picked is not overridden.
        if (_sync.Inbox.SyncState == Galvoto.Revit.Chat.ChatSyncState.Synced)
            SelectDefault();
    }

    /// <summary>Choose the visible conversation: newest unread, else newest overall,
    /// when the composer accepts a default.</summary>
    private void SelectDefault()
    {
        var latest = NewestMessage();
        if (latest is not null && _composer.OfferDefault(latest.Founder))
            ShowComposerFounder();
    }

    /// <summary>The newest unread message, else the newest message at all; null when
    /// there is none.</summary>
    private ChatMessageDto NewestMessage()
    {
        var messages = _sync.Inbox.Messages;
        // Both lists are read oldest first: the last entry is taken as the newest.
        var unread = _sync.Inbox.Unread.LastOrDefault();
        return unread ?? (messages.Count > 0 ? messages[messages.Count - 1] : null);
    }

    private ContactViewModel ContactFor(string founderId)
        => Contacts.FirstOrDefault(candidate => candidate.Founder.Id == founderId) ?? Contacts[0];

    /// <summary>Move the left-rail selection to the founder the composer is scoped to,
    /// rebuilding the thread when that changes who is being read.</summary>
    private void ShowComposerFounder()
    {
        var contact = ContactFor(_composer.FounderId);
        // Draft and CanSend are raised either way, because Pick or Reset can change the composer's
        // draft even when the contact stays the same.
        if (!ReferenceEquals(contact, _selected))
        {
            _selected = contact;
            OnPropertyChanged(nameof(Selected));
            OnPropertyChanged(nameof(SelectedFounder));
            OnPropertyChanged(nameof(HasWhatsApp));
            RefreshEmptyText();
            Rebuild();
        }

        OnPropertyChanged(nameof(Draft));
        OnPropertyChanged(nameof(CanSend));
    }

    private ThreadState DeriveState()
    {
        var inbox = _sync.Inbox;
        // A readable inbox is the answer in every case we have data for — an empty
        // conversation is still an answer, not a loading state.
        if (inbox.SyncState == Galvoto.Revit.Chat.ChatSyncState.Synced || inbox.Messages.Count > 0 || inbox.Pending.Count > 0)
            return ThreadState.Ready;

        return inbox.SyncState == Galvoto.Revit.Chat.ChatSyncState.Failed ? ThreadState.Unreachable : ThreadState.Loading;
    }

    private void UpdateState()
    {
        State = DeriveState();
        RefreshEmptyText();
    }

    private void RefreshEmptyText()
    {
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyBody));
    }

    private void Rebuild()
    {
        var messages = _sync.Inbox.Messages;

        // Every row is derived from the inbox, not stored beside it: two copies is how
        // a thread ends up showing a message that was never sent, or losing one.
        foreach (var contact in Contacts)
        {
            // The rail reflects stored messages only. Pending sends do not change a preview or
            // unread count until the server returns them.
            var thread = messages.Where(message => message.Founder == contact.Founder.Id).ToList();
            var last = thread.LastOrDefault();
            contact.Update(
                last is null ? "" : (last.IsFromFounder ? "" : "You: ") + OneLine(last.Body),
                last is null ? "" : ChatTimeText.Short(last.CreatedAt.ToLocalTime(), DateTimeOffset.Now),
                thread.Count(message => message.IsFromFounder && message.ReadAt is null));
        }

        var founder = SelectedFounder;
        var items = messages
            .Where(message => message.Founder == founder.Id)
            .Select(message => new ThreadItem(message.CreatedAt, !message.IsFromFounder, message.Body, Message: message, Pending: null))
            .Concat(_sync.Inbox.Pending
                .Where(pending => pending.Founder == founder.Id)
                .Select(pending => new ThreadItem(pending.CreatedAt, true, pending.Body, Message: null, Pending: pending)))
            .ToList();

        // Read once, so the redraw check and the stored _shownOn use the same day.
        var today = DateTimeOffset.Now.Date;
        bool switchedThread = founder.Id != _shownFounder;
        // ThreadItem is a record, so SequenceEqual compares items field by field, not by identity.
        // A freshly built list with the same content on the same local day skips the repaint,
        // which keeps scroll position and avoids redundant RowsRebuilt events.
        if (!switchedThread && today == _shownOn && items.SequenceEqual(_shownItems))
            return;

        // The user has just sent something in the thread already on screen: a pending
        // row appeared that was not shown before.
        bool appendOnly = !switchedThread
            && items.Any(item => item.Pending is not null && !_shownItems.Any(shown => shown.Pending?.ClientId == item.Pending.ClientId));

        _shownFounder = founder.Id;
        _shownOn = today;
        _shownItems = items;

        Rows.Clear();
        // Matched by reference in the loop below, so it must come from this same items list.
        var lastUser = items.LastOrDefault(item => item.FromUser);
        DateTime? day = null;
        ThreadItem previous = null;
        foreach (var item in items)
        {
            var local = item.At.ToLocalTime();
            if (day != local.Date)
            {
                day = local.Date;
                Rows.Add(new DayRowViewModel(ChatTimeText.Day(local, DateTimeOffset.Now)));
                // Each day's first message always opens a burst, even if it is minutes after the
                // previous day's last one.
                previous = null;
            }

            // The name and time mark the start of a burst, not every line of it.
            bool starts = previous is null || previous.FromUser != item.FromUser || item.At - previous.At > GroupGap;
            Rows.Add(new MessageRowViewModel(
                item.Body,
                item.FromUser,
                senderName: starts ? (item.FromUser ? "" : founder.Name) : null,
                time: starts ? ChatTimeText.Clock(local) : null,
                // Only the first line of a founder's burst carries an avatar.
                avatarFounder: starts && !item.FromUser ? founder : null,
                delivery: DeliveryOf(item, ReferenceEquals(item, lastUser)),
                pending: item.Pending));
            previous = item;
        }

        // ShowEmpty depends on Rows.Count, which has just changed.
        OnPropertyChanged(nameof(ShowEmpty));
        // Jump only on the first paint of a thread or after the user's own send. Incoming replies
        // and read receipts repaint in place.
        RowsRebuilt?.Invoke(this, new RowsRebuiltEventArgs(switchedThread || appendOnly));
    }

    /// <summary>A failed delivery takes precedence, so <c>Retry</c> is reachable.</summary>
    private static MessageDelivery? DeliveryOf(ThreadItem item, bool newestFromUser)
    {
        var pending = item.Pending;
        // Every failed row reports Failed wherever it sits, so older failures stay retryable.
        // Sending, Sent and Seen appear only on the user's newest line.
        if (pending is { Failed: true }) return MessageDelivery.Failed;
        if (!newestFromUser) return null;
        if (item.Pending is not null) return MessageDelivery.Sending;
        // Only stored messages reach this line, because a non-failed pending item that is newest
        // already returned Sending. ReadAt set means the founder has read it.
        return item.Message?.ReadAt is null ? MessageDelivery.Sent : MessageDelivery.Seen;
    }

    /// <summary>One line, so the rail shows a sentence rather than a paragraph.</summary>
    private static string OneLine(string text)
    {
        // A null separator splits on any whitespace. "Hi\n\n  there" becomes "Hi there".
        var flat = string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        // At most 80 characters plus an ellipsis. A 100-character preview becomes 81.
        return flat.Length > 80 ? flat[..80] + "…" : flat;
    }

    /// <summary>Close enough together to read as one exchange: their name and clock time
    /// appear once at the top of such a run, not above every line.</summary>
    private static readonly TimeSpan GroupGap = TimeSpan.FromMinutes(5);

    /// <summary>One line in the thread, whether it is stored or still on its way.</summary>
    private sealed record ThreadItem(DateTimeOffset At, bool FromUser, string Body, ChatMessageDto Message, ChatPendingMessage Pending);
}

/// <summary>Whether the view should jump to the newest message after the thread was
/// painted.</summary>
public sealed class RowsRebuiltEventArgs : EventArgs
{
    public RowsRebuiltEventArgs(bool jumpToNewest) => JumpToNewest = jumpToNewest;

    public bool JumpToNewest { get; }
}

/// <summary>One left-rail conversation.  Built from the static directory, so a person can
/// always be chosen — before any message, and before the server has been asked.</summary>
public sealed class ContactViewModel : ObservableObject
{
    private int _unreadCount;
    private string _preview = "";
    private string _time = "";

    public ContactViewModel(Founder founder)
    {
        Founder = founder;
        Avatar = FounderAvatars.For(founder);
    }

    public Founder Founder { get; }

    public System.Windows.Media.ImageSource Avatar { get; }

    /// <summary>The preview line under the name; the role stands in before any exist.</summary>
    public string Preview => _preview.Length > 0 ? _preview : Founder.Role;

    public string Time => _time;

    public int UnreadCount => _unreadCount;

    public bool HasUnread => _unreadCount > 0;

    public void Update(string preview, string time, int unreadCount)
    {
        SetProperty(ref _preview, preview, nameof(Preview));
        SetProperty(ref _time, time, nameof(Time));
        // HasUnread is only raised when the count actually changed.
        if (SetProperty(ref _unreadCount, unreadCount, nameof(UnreadCount))) OnPropertyChanged(nameof(HasUnread));
    }
}

/// <summary>One sent or received line in the thread.</summary>
public sealed class MessageRowViewModel
{
    public MessageRowViewModel(
        string body, bool fromUser, string senderName, string time, Founder avatarFounder, MessageDelivery? delivery,
        ChatPendingMessage pending)
    {
        Body = body;
        FromUser = fromUser;
        SenderName = senderName;
        Time = time;
        Avatar = avatarFounder is null ? null : FounderAvatars.For(avatarFounder);
        Delivery = delivery;
        Pending = pending;
    }

    public string Body { get; }

    public bool FromUser { get; }

    public string SenderName { get; }

    public string Time { get; }

    /// <summary>Has a sender name and time — the first message of a burst.</summary>
    public bool StartsGroup => Time is not null;

    public System.Windows.Media.ImageSource Avatar { get; }

    public MessageDelivery? Delivery { get; }

    /// <summary>The message still on its way, if this row is one; server rows have none.</summary>
    public ChatPendingMessage Pending { get; }

    /// <summary>
    /// Mirrors Failed, the only delivery state that RetryAsync acts on.
    /// </summary>
    public bool CanRetry => Delivery == MessageDelivery.Failed;

    /// <summary>Sending…, Sent, Seen or Not sent; empty when the row has no delivery
    /// state.</summary>
    public string DeliveryText => Delivery switch
    {
        MessageDelivery.Sending => "Sending…",
        MessageDelivery.Sent => "Sent",
        MessageDelivery.Seen => "Seen",
        MessageDelivery.Failed => "Not sent.",
        _ => "",
    };
}

/// <summary>A day heading above its first message.</summary>
public sealed class DayRowViewModel
{
    public DayRowViewModel(string label) => Label = label;

    public string Label { get; }
}

/// <summary>User-facing date and time text for the chat rows.</summary>
public static class ChatTimeText
{
    /// <summary>
    /// The culture's short time pattern.
    /// </summary>
    public static string Clock(DateTimeOffset local) => local.ToString("t", CultureInfo.CurrentCulture);

    public static string Day(DateTimeOffset local, DateTimeOffset now)
    {
        // Calendar days, not 24-hour spans: 23:50 yesterday against 00:10 now is 1, "Yesterday".
        // Future times give negative values and fall through to the dated format.
        int days = (now.Date - local.Date).Days;
        if (days == 0) return "Today";
        if (days == 1) return "Yesterday";

        return local.ToString(local.Year == now.Year ? "dddd, d MMMM" : "d MMMM yyyy", CultureInfo.CurrentCulture);
    }

    public static string Short(DateTimeOffset local, DateTimeOffset now)
    {
        int days = (now.Date - local.Date).Days;
        if (days == 0) return Clock(local);
        if (days == 1) return "Yesterday";

        return local.ToString(local.Year == now.Year ? "d MMM" : "d MMM yyyy", CultureInfo.CurrentCulture);
    }
}
