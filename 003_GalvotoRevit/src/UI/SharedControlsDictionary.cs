using System.Windows;
using Wpf.Ui.Markup;

namespace Galvoto.Revit.UI;

/// <summary>
/// WPF-UI control styles for Galvoto panel/dialog XAML, shared per UI thread.
/// </summary>
public sealed class SharedControlsDictionary : ResourceDictionary
{
    /// <summary>
    /// One ControlsDictionary per thread, because WPF resources belong to the thread that created
    /// them. Every instance on that thread merges the same dictionary.
    /// </summary>
    [ThreadStatic]
    private static ControlsDictionary? _controls;

    public SharedControlsDictionary()
    {
        MergedDictionaries.Add(_controls ??= new ControlsDictionary());
    }
}
