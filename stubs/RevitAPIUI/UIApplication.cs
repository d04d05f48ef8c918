// Stand-in for Revit's API (RevitAPIUI): the UI application of the session. A posted command waits here until
// the Revit stand-in (stubs/Revit) runs its next idle.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public class UIApplication : IDisposable
{
    private RevitCommandId? _postedCommand;

    public UIApplication(Application application)
    {
        Application = application;
    }

    public Application Application { get; }

    public UIDocument? ActiveUIDocument { get; internal set; }

    /// <summary>No main window exists under the stand-in.</summary>
    public IntPtr MainWindowHandle => IntPtr.Zero;

    public event EventHandler<IdlingEventArgs>? Idling;

    /// <summary>Queues the command; it runs when Revit is next idle. One command may wait at a time.</summary>
    public void PostCommand(RevitCommandId commandId)
    {
        if (commandId is null)
            throw new ArgumentNullException(nameof(commandId));
        if (_postedCommand is not null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                "Another command has already been posted and has not run yet.");
        _postedCommand = commandId;
    }

    internal RevitCommandId? TakePostedCommand()
    {
        var posted = _postedCommand;
        _postedCommand = null;
        return posted;
    }

    internal void RaiseIdling() => Idling?.Invoke(this, new IdlingEventArgs());

    public void Dispose()
    {
    }
}
