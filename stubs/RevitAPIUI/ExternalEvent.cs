// Stand-in for Revit's API (RevitAPIUI): external events. A raised event's handler runs on the session's next
// idle (stubs/Revit drains them), once however often it was raised before that.
namespace Autodesk.Revit.UI;

public enum ExternalEventRequest
{
    Accepted,
    Pending,
    Denied,
}

public class ExternalEvent : IDisposable
{
    private static readonly List<ExternalEvent> Raised = new();
    private readonly IExternalEventHandler _handler;
    private bool _disposed;

    private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler)
    {
        if (handler is null)
            throw new ArgumentNullException(nameof(handler));
        return new ExternalEvent(handler);
    }

    public ExternalEventRequest Raise()
    {
        lock (Raised)
        {
            if (_disposed)
                return ExternalEventRequest.Denied;
            if (Raised.Contains(this))
                return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }
    }

    public void Dispose()
    {
        lock (Raised)
        {
            _disposed = true;
            Raised.Remove(this);
        }
    }

    internal IExternalEventHandler Handler => _handler;

    /// <summary>Takes every event raised since the last idle, in the order raised.</summary>
    internal static IReadOnlyList<ExternalEvent> TakeRaised()
    {
        lock (Raised)
        {
            var taken = Raised.ToList();
            Raised.Clear();
            return taken;
        }
    }
}
