namespace Galvoto.Revit.Infrastructure.Ribbon;

/// <summary>
/// F1 on a Galvoto button opens its help page through the tooltip's help source. Uninstall takes
/// the pages off again before the pack unloads.
/// </summary>
internal static class PackRibbonF1Help
{
    private static readonly object Gate = new();
    private static readonly List<Autodesk.Windows.RibbonToolTip> Installed = [];

    public static void Install(Autodesk.Windows.RibbonToolTip toolTip, Uri helpSource)
    {
        lock (Gate)
        {
            toolTip.HelpSource = helpSource;
            Installed.Add(toolTip);
        }
    }

    public static void Uninstall()
    {
        lock (Gate)
        {
            foreach (var toolTip in Installed)
                toolTip.HelpSource = null;
            Installed.Clear();
        }
    }
}
