/*
 * Shows the create-sheets view model as a dialog, binds it as DataContext, and closes with the
 * result the view model raises through RequestClose. On close it unhooks both handlers and clears
 * DataContext, so the view model no longer holds the window through its event.
 */
using System;
using System.Windows;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.CreateSheets;

public partial class CreateSheetsWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly CreateSheetsViewModel _viewModel;
    private bool _isDisposed;

    public CreateSheetsWindow(CreateSheetsViewModel viewModel)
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
        SafeCallback.Run("CreateSheets.RequestClose", () =>
        {
            // DialogResult is set before Close, so the caller's ShowDialog returns the view
            // model's outcome.
            DialogResult = dialogResult;
            Close();
        });
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        SafeCallback.Run("CreateSheets.Closed", () =>
        {
            // Makes cleanup run once even if Closed fires again.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            Closed -= OnClosed;
            _viewModel.RequestClose -= OnRequestClose;
            DataContext = null;
        });
    }
}
