/*
 * A small modal window that binds to the note view model, focuses the note box once it has loaded,
 * and ends the dialog as sent or cancelled. Every event handler runs through SafeCallback under
 * its own label.
 */
using System.Windows;
using Galvoto.Revit.Infrastructure;
using ui = Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.BugReport;

/// <summary>Asks for the bug report's note; ShowDialog returns true when the user sends it.</summary>
public partial class BugReportNoteWindow : ui.FluentWindow
{
    public BugReportNoteWindow(BugReportNoteViewModel viewModel)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        // A null view model is rejected before the window is shown.
        DataContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("BugReportNote.Loaded", () =>
        {
            // The handler removes itself, so the focus is only set on the first Loaded.
            Loaded -= OnLoaded;
            NoteBox.Focus();
        });
    }

    private void OnSendClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog then
        // returns this value.
        SafeCallback.Run("BugReportNote.Send", () => DialogResult = true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("BugReportNote.Cancel", () => DialogResult = false);
    }
}
