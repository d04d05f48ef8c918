// Stand-in for the WPF-UI library: its TextBlock, a plain WPF TextBlock here.
namespace Wpf.Ui.Controls;

public class TextBlock : System.Windows.Controls.TextBlock
{
}
