using System.Linq;
using System.Reflection;
using Autodesk.Windows;
using Galvoto.Revit.Infrastructure.Ribbon;
using Xunit;

namespace Galvoto.Revit.Tests;

/// <summary>The Debug panel as the pack folds it into one menu.</summary>
public sealed class DebugCommandTests
{
    [Fact]
    public void Debug_panel_becomes_one_menu_grouped_by_category_in_button_order()
    {
        var source = DebugPanel("Debug_PipeRuns", "Debug_SelectedElementParameters", "Debug_SolidLines",
            "Debug_PipeAccessoryClassification", "Debug_ViewFrameProbe");

        DebugRibbonMenu.Apply();

        var menu = Assert.IsType<RibbonMenuButton>(Assert.Single(source.Items));
        var categories = menu.Items.Cast<RibbonMenuItem>()
            .Select(category => category.Text + ": " + string.Join(",", category.Items.Select(entry => entry.Id)))
            .ToArray();
        Assert.Equal(new[]
        {
            "Pipes: Debug_PipeRuns",
            "Classification: Debug_SelectedElementParameters,Debug_PipeAccessoryClassification",
            "Geometry: Debug_SolidLines",
            "Other Diagnostics: Debug_ViewFrameProbe",
        }, categories);
    }

    /// <summary>
    /// The Galvoto tab's Debug panel with one button per id, as the host builds it from the manifest, and the menu's
    /// state as a freshly loaded pack has it (another test's BeforeUnload latches it, as the unloaded pack would be).
    /// </summary>
    internal static RibbonPanelSource DebugPanel(params string[] ids)
    {
        foreach (var field in new[] { "_unloaded", "_bridgeFailed", "_externalEvent", "_eventHandler" })
        {
            var info = typeof(DebugRibbonMenu).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!;
            info.SetValue(null, info.FieldType == typeof(bool) ? false : null);
        }

        var tabs = ComponentManager.Ribbon.Tabs;
        foreach (var old in tabs.Where(tab => tab.Id == "Galvoto").ToList())
            tabs.Remove(old);
        var source = new RibbonPanelSource { Id = "Galvoto_Debug", Title = "Debug" };
        foreach (var id in ids)
            source.Items.Add(new RibbonButton { Id = id, Text = id, ShowText = true });
        var tab = new RibbonTab { Id = "Galvoto", Title = "Galvoto" };
        tab.Panels.Add(new RibbonPanel { Source = source });
        tabs.Add(tab);
        return source;
    }
}
