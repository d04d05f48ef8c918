namespace Galvoto.Revit.UI.Chat;

/// <summary>
/// The message box: which founder it writes to and a draft per founder. A default conversation
/// is taken only until the user picks a founder or writes something.
/// </summary>
public sealed class ChatComposer
{
    private readonly string _initialFounderId;
    private readonly Dictionary<string, string> _drafts = new(StringComparer.Ordinal);
    private bool _userChose;

    public ChatComposer(string founderId)
    {
        _initialFounderId = founderId ?? throw new ArgumentNullException(nameof(founderId));
        FounderId = founderId;
    }

    public string FounderId { get; private set; }

    public string Draft => _drafts.TryGetValue(FounderId, out var draft) ? draft : "";

    /// <summary>Scopes the composer to the given founder unless the user already chose; true when taken.</summary>
    public bool OfferDefault(string founderId)
    {
        if (_userChose || string.IsNullOrEmpty(founderId)) return false;
        FounderId = founderId;
        return true;
    }

    public void Pick(string founderId)
    {
        FounderId = founderId;
        _userChose = true;
    }

    public void Write(string text)
    {
        _drafts[FounderId] = text ?? "";
        _userChose = true;
    }

    /// <summary>Back to the first founder with no drafts, accepting a default again.</summary>
    public void Reset()
    {
        _drafts.Clear();
        FounderId = _initialFounderId;
        _userChose = false;
    }
}
