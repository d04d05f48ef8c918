/*
 * Code-behind for the issues view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class IssuesView : UserControl
{
    public IssuesView()
    {
        InitializeComponent();
    }
}
