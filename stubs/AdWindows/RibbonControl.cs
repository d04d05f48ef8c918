// Stand-in for Revit's AdWindows: the ribbon, its tabs and panels.
using System.Collections.ObjectModel;

namespace Autodesk.Windows;

public class RibbonControl
{
    public ObservableCollection<RibbonTab> Tabs { get; } = new();
}

public class RibbonTab
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public ObservableCollection<RibbonPanel> Panels { get; } = new();
}

public class RibbonPanel
{
    public RibbonPanelSource? Source { get; set; }
}

public class RibbonPanelSource
{
    public string? Id { get; set; }
    public string? Title { get; set; }
    public RibbonItemCollection Items { get; } = new();
}
