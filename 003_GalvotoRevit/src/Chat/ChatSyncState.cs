namespace Galvoto.Revit.Chat;

/// <summary>
/// Result state of the last conversation-sync attempt.
/// </summary>
public enum ChatSyncState
{
    /// <summary>
    /// NotYet is the zero value, so a fresh state means no sync was attempted.
    /// </summary>
    NotYet,
    Failed,
    Synced
}
