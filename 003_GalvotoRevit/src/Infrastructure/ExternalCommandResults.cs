using Autodesk.Revit.UI;

namespace Galvoto.Revit.Infrastructure;

internal static class ExternalCommandResults
{
    /// <summary>Tells the user why the command stopped, then ends it as failed.</summary>
    public static Result FailedWithDialog(string title, string message)
    {
        TaskDialog.Show(title, message);
        return Result.Failed;
    }
}
