// Stand-in for the WPF-UI library: base of the icons shown in a TitleBar.
using System.Windows;

namespace Wpf.Ui.Controls;

public abstract class IconElement : FrameworkElement
{
}
