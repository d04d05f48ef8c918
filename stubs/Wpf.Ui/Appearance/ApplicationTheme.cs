// Stand-in for the WPF-UI library: the application themes.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
    HighContrast,
}
