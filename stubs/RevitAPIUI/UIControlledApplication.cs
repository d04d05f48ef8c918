// Stand-in for Revit's API (RevitAPIUI): what an external application is given at start-up and shutdown.
// It keeps its UIApplication in a private field, which the host reads by reflection.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public class UIControlledApplication
{
    private readonly UIApplication _uiApplication;

    internal UIControlledApplication(UIApplication uiApplication, ControlledApplication controlledApplication)
    {
        _uiApplication = uiApplication;
        ControlledApplication = controlledApplication;
    }

    public ControlledApplication ControlledApplication { get; }

    public event EventHandler<IdlingEventArgs>? Idling
    {
        add => _uiApplication.Idling += value;
        remove => _uiApplication.Idling -= value;
    }

    public event EventHandler<ThemeChangedEventArgs>? ThemeChanged;
}
