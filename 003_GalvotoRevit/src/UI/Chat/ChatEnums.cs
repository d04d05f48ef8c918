namespace Galvoto.Revit.UI.Chat;

/// <summary>The chat thread's state; declared here so it wins over System.Threading.ThreadState.</summary>
public enum ThreadState
{
    Loading,
    Ready,
    Unreachable,
}

public enum MessageDelivery
{
    Sending,
    Sent,
    Seen,
    Failed,
}
