namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>Marks the steps of opening the editor (window-open timing); optional.</summary>
public interface IConfigEditorProbe
{
    void Mark(string step);

    void Attach(System.Windows.Window window, ConfigEditorViewModel viewModel);
}
