// Stand-in for the WPF-UI library: merges the control styles (Themes/Generic.xaml) as implicit styles.
using System;
using System.Windows;

namespace Wpf.Ui.Markup;

public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        Source = new Uri("pack://application:,,,/Wpf.Ui;component/Themes/Generic.xaml", UriKind.Absolute);
    }
}
