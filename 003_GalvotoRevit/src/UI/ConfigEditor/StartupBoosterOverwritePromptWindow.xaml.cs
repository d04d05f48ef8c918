using System;
using System.Windows;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Short modal Yes/Cancel prompt for the Startup Booster. The caller supplies the message;
/// the dialog result is true when the user answers Yes.
/// </summary>
public partial class StartupBoosterOverwritePromptWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly string _message;

    public StartupBoosterOverwritePromptWindow(string message)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);

        _message = message;

        // The message is fixed at construction, so the binding needs no change notification.
        DataContext = this;

        Closed += OnClosed;
    }

    public string Message => _message;

    private void OnYesClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("StartupBoosterOverwritePrompt.Confirm", () =>
        {
            // Setting DialogResult closes the modal window and becomes the value ShowDialog
            // returns.
            DialogResult = true;
        });
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("StartupBoosterOverwritePrompt.Cancel", () =>
        {
            DialogResult = false;
        });
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        SafeCallback.Run("StartupBoosterOverwritePrompt.Closed", () =>
        {
            // Unhook and drop the DataContext once the window has closed.
            Closed -= OnClosed;
            DataContext = null;
        });
    }
}
