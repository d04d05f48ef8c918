// Stand-in for the WPF-UI library: the theme colour resources the windows look up.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ThemesDictionary()
    {
        Theme = ApplicationTheme.Light;
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            var accent = value switch
            {
                ApplicationTheme.Dark => Color.FromRgb(0x60, 0xCD, 0xFF),
                ApplicationTheme.HighContrast => Color.FromRgb(0x1A, 0xEB, 0xFF),
                _ => Color.FromRgb(0x00, 0x5F, 0xB8),
            };
            var brush = new SolidColorBrush(accent);
            brush.Freeze();
            // Only this brush is set, unlike the library, which loads a whole theme's resources.
            this["AccentFillColorDefaultBrush"] = brush;
        }
    }
}
