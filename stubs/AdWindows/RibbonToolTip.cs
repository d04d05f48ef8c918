// Stand-in for Revit's AdWindows: a ribbon item's rich tooltip (title, content, expanded content, F1 help).
namespace Autodesk.Windows;

public class RibbonToolTip
{
    public string? Title { get; set; }
    public object? Content { get; set; }
    public object? ExpandedContent { get; set; }
    public Uri? HelpSource { get; set; }
}
