// Stand-in for Revit's AdWindows: the ribbon's component manager. Holds the one ribbon of the session and
// raises UIElementActivated when an item is activated (the Revit stand-in "clicks" items through Activate).
using System.Windows.Input;

namespace Autodesk.Windows;

public class ComponentManager
{
    public static RibbonControl Ribbon { get; } = new();

    /// <summary>No main window exists under the stand-in.</summary>
    public static IntPtr ApplicationWindow => IntPtr.Zero;

    public static event EventHandler<UIElementActivatedEventArgs>? UIElementActivated;

    /// <summary>A click on a ribbon item: runs its command handler, then tells the listeners.</summary>
    internal static void Activate(RibbonItem item)
    {
        if (item is RibbonCommandItem { CommandHandler: ICommand handler } && handler.CanExecute(item))
            handler.Execute(item);
        UIElementActivated?.Invoke(null, new UIElementActivatedEventArgs(item));
    }
}

public class UIElementActivatedEventArgs : EventArgs
{
    public UIElementActivatedEventArgs(RibbonItem item) => Item = item;

    public RibbonItem Item { get; }
}
