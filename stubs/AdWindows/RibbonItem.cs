// Stand-in for Revit's AdWindows: ribbon items. Images and tooltips are kept as plain objects (no WPF types).
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.Windows;

public enum RibbonItemSize
{
    Standard,
    Large,
}

public class RibbonItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Text { get; set; }
    public object? Image { get; set; }
    public object? LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool ShowImage { get; set; } = true;
    public bool ShowText { get; set; } = true;
    public object? ToolTip { get; set; }
}

public class RibbonItemCollection : ObservableCollection<RibbonItem>
{
}

public class RibbonCommandItem : RibbonItem
{
    public ICommand? CommandHandler { get; set; }
}

public class RibbonButton : RibbonCommandItem
{
}

public class RibbonListButton : RibbonButton
{
    public RibbonItemCollection Items { get; } = new();
}

public class RibbonMenuButton : RibbonListButton
{
}

public class RibbonMenuItem : RibbonButton
{
    public RibbonItemCollection Items { get; } = new();
}

public class RibbonSeparator : RibbonItem
{
}

public class RibbonRowPanel : RibbonItem
{
    public RibbonItemCollection Items { get; } = new();
}

public class RibbonRowBreak : RibbonItem
{
}
