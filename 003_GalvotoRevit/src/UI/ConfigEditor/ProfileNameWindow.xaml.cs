/*
 * Modal dialog that asks for a profile name and can show an optional message above the input. Save
 * and Cancel set DialogResult, which closes the dialog; the caller then reads ProfileName. Each
 * handler runs inside SafeCallback.Run under its own label.
 */
using System.Windows;
using Galvoto.Revit.Infrastructure;
using ui = Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.ConfigEditor;

public partial class ProfileNameWindow : ui.FluentWindow
{
    public ProfileNameWindow(string message = null)
    {
        InitializeComponent();
        // Limits typed input to 60 characters.
        NameBox.MaxLength = 60;
        if (!string.IsNullOrEmpty(message))
        {
            MessageText.Text = message;
            MessageText.Visibility = Visibility.Visible;
        }
        WindowBranding.Apply(this, AppTitleBar);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Returns the raw text box contents with no trimming or empty check.
    /// </summary>
    public string ProfileName => NameBox.Text;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("ProfileName.Loaded", () =>
        {
            // Unsubscribes so focusing happens only on the first load.
            Loaded -= OnLoaded;
            NameBox.Focus();
        });
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("ProfileName.Save", () =>
        {
            DialogResult = true;
        });
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("ProfileName.Cancel", () =>
        {
            DialogResult = false;
        });
    }
}
