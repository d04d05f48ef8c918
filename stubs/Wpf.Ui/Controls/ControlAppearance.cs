// Stand-in for the WPF-UI library: the look of a Button.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Secondary,
    Primary,
}
