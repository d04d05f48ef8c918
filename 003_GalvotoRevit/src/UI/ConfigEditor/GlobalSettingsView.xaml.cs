/*
 * Code-behind for the global settings page; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class GlobalSettingsView : UserControl
{
    public GlobalSettingsView()
    {
        InitializeComponent();
    }
}
