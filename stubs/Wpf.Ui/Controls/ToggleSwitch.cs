// Stand-in for the WPF-UI library: a ToggleButton drawn as a switch (template in Themes/Generic.xaml).
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class ToggleSwitch : ToggleButton
{
    static ToggleSwitch()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
    }
}
