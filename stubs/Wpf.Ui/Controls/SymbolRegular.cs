// Stand-in for the WPF-UI library: the icon symbols the view models name.
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    ChevronDown24,
    ChevronUp24,
}
