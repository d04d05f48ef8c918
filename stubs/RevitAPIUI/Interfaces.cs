// Stand-in for Revit's API (RevitAPIUI): the extension points add-ins implement.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result
{
    Failed = -1,
    Succeeded = 0,
    Cancelled = 1,
}

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public class ExternalCommandData : IDisposable
{
    internal ExternalCommandData()
    {
    }

    public UIApplication Application { get; set; } = null!;

    public void Dispose()
    {
    }
}
