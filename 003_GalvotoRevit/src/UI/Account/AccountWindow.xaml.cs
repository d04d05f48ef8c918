/*
 * Hosts the account view model in a branded window, closes with a true dialog result when the view
 * model asks, and on close detaches its handlers and clears the DataContext, so the window and the
 * view model no longer reference each other.
 */
using System;
using System.Windows;
using Galvoto.Revit.Infrastructure;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.Account
{
    public partial class AccountWindow : FluentWindow
    {
        private readonly AccountViewModel _viewModel;
        /// <summary>
        /// Makes the teardown in OnClosed run at most once.
        /// </summary>
        private bool _isDisposed;

        public AccountWindow(AccountViewModel viewModel)
        {
            InitializeComponent();
            WindowBranding.Apply(this, AppTitleBar);

            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = viewModel;
            _viewModel.RequestClose += OnRequestClose;
            Closed += OnClosed;
        }

        private void OnRequestClose()
        {
            SafeCallback.Run("Account.RequestClose", () =>
            {
                // In WPF, setting DialogResult is valid only on a window opened with ShowDialog;
                // otherwise it throws, and that exception goes to SafeCallback.Run.
                DialogResult = true;
                Close();
            });
        }

        private void OnClosed(object? sender, EventArgs eventArgs)
        {
            SafeCallback.Run("Account.Closed", () =>
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;

                // Unsubscribing both events releases the view model's reference to this window.
                Closed -= OnClosed;
                _viewModel.RequestClose -= OnRequestClose;
                DataContext = null;
            });
        }
    }
}
