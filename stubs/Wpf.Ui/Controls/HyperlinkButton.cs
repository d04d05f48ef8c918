// Stand-in for the WPF-UI library: a Button drawn as a link (style in Themes/Generic.xaml).
using System.Windows;

namespace Wpf.Ui.Controls;

public class HyperlinkButton : Button
{
    static HyperlinkButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HyperlinkButton), new FrameworkPropertyMetadata(typeof(HyperlinkButton)));
    }
}
