/*
 * Hosts the tag-orientation table editor and supplies its dialogs. The factory receives this
 * window as IProfileEditorDialogs and its Close method, so view-model commands open prompts and
 * close the window. Closing is cancelled unless the view model's ConfirmClose agrees. After the
 * window closes, the handlers are detached, and SavedName lets the caller read the saved profile
 * name.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// The tag-orientation table editor: a grid of one profile's orientation per instance.
/// </summary>
public partial class TagOrientationTableWindow : Wpf.Ui.Controls.FluentWindow, IProfileEditorDialogs
{
    private readonly TagOrientationTableViewModel _viewModel;

    public TagOrientationTableWindow(Func<IProfileEditorDialogs, Action, TagOrientationTableViewModel> createViewModel)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        // The view model must exist before it becomes the DataContext on the next line.
        _viewModel = createViewModel(this, Close);
        DataContext = _viewModel;
        Closing += OnClosing;
        Closed += OnClosed;
    }

    public string? SavedName => _viewModel.SavedName;

    public string? PromptForName()
    {
        var dialog = new ProfileNameWindow();
        // The name prompt is modal and owned by this window's handle; only a true result returns
        // the name, so cancelling yields null, which Save As treats as a cancel.
        var result = RevitDialogHelper.ShowDialogWithOwner(dialog, new WindowInteropHelper(this).Handle, RevitWindowChrome.BlockingDialog);
        return result == true ? dialog.ProfileName : null;
    }

    public bool Confirm(string title, string message) =>
        System.Windows.MessageBox.Show(this, message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
            == System.Windows.MessageBoxResult.Yes;

    public void ShowError(string message) =>
        System.Windows.MessageBox.Show(this, message, "Galvoto", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

    /// <summary>
    /// This also runs when the view model closes the window after a save; ConfirmClose then returns
    /// true because SavedName is set.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e) =>
        SafeCallback.Run("TagOrientationTable.Closing", () => e.Cancel = !_viewModel.ConfirmClose());

    private void OnClosed(object? sender, EventArgs e) =>
        SafeCallback.Run("TagOrientationTable.Closed", () =>
        {
            Closing -= OnClosing;
            Closed -= OnClosed;
            // Releases the view model so its rows and commands are no longer held by the window.
            DataContext = null;
        });
}
