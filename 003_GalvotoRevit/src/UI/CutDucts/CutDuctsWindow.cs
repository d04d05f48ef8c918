/*
 * Shows a CutDuctsViewModel as its DataContext and turns the view model's RequestClose into a
 * DialogResult and Close. When the window closes, it detaches both handlers and clears the
 * DataContext, once only. Both handlers run inside SafeCallback.Run with a label.
 */
using System;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.CutDucts;

/// <summary>
/// Modal Fluent window for one Cut Ducts interaction. Confirming or cancelling closes the dialog with the
/// matching result.
/// </summary>
public partial class CutDuctsWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly CutDuctsViewModel _viewModel;
    private bool _isDisposed;

    public CutDuctsWindow(CutDuctsViewModel viewModel)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.RequestClose += OnRequestClose;
        Closed += OnClosed;
    }

    private void OnRequestClose(bool dialogResult)
    {
        SafeCallback.Run("CutDucts.RequestClose", () =>
        {
            // WPF allows DialogResult only on a window opened with ShowDialog, so this window must
            // be shown modally.
            DialogResult = dialogResult;
            Close();
        });
    }

    private void OnClosed(object sender, EventArgs eventArgs)
    {
        SafeCallback.Run("CutDucts.Closed", () =>
        {
            // The flag keeps teardown to one run even if Closed is raised again.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Closed -= OnClosed;
            // Unsubscribing means a view model that outlives the window no longer holds a
            // reference to it.
            _viewModel.RequestClose -= OnRequestClose;
            DataContext = null;
        });
    }
}
