// Stand-in for the WPF-UI library: reads the theme from the ThemesDictionary merged into the application's resources.
using System.Linq;
using System.Windows;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public static class ApplicationThemeManager
{
    /// <summary>The theme of the application's ThemesDictionary; Light when the application merges none.</summary>
    public static ApplicationTheme GetAppTheme() =>
        Application.Current?.Resources.MergedDictionaries.OfType<ThemesDictionary>().FirstOrDefault()?.Theme
        ?? ApplicationTheme.Light;
}
