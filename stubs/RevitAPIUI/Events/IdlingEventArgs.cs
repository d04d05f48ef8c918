// Stand-in for Revit's API (RevitAPIUI): arguments of the Idling event.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events;

public class IdlingEventArgs : RevitAPISingleEventArgs
{
    internal IdlingEventArgs()
    {
    }
}
