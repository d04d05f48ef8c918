// Stand-in for Revit's API (RevitAPIUI): arguments of the ThemeChanged event. The stand-in has one theme and
// never changes it.
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.UI.Events;

public class ThemeChangedEventArgs : RevitAPISingleEventArgs
{
    internal ThemeChangedEventArgs()
    {
    }
}
