/*
 * Code-behind for the profile picker view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class ProfilePickerView : UserControl
{
    public ProfilePickerView()
    {
        InitializeComponent();
    }
}
