/*
 * A WPF window hosts the duct tag rules editor and also supplies its dialogs. The constructor
 * builds the view model through a supplied factory, passing the window as the dialog provider and
 * its Close method so the view model can end the session. On closing, the window asks the view
 * model whether to proceed and cancels otherwise; once closed, it releases its handlers and data
 * context.
 */
namespace Galvoto.Revit.UI.ConfigEditor
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Interop;
    using Galvoto.Revit.Infrastructure;

    public partial class DuctTagRulesWindow :
        Wpf.Ui.Controls.FluentWindow,
        IProfileEditorDialogs
    {
        private readonly DuctTagRulesEditorViewModel _viewModel;

        public DuctTagRulesWindow(
            Func<IProfileEditorDialogs, Action, DuctTagRulesEditorViewModel> createViewModel)
        {
            InitializeComponent();
            WindowBranding.Apply(this, AppTitleBar);

            _viewModel = createViewModel(this, Close);

            DataContext = _viewModel;
            Closing += OnClosing;
            Closed += OnClosed;
        }

        public string SavedName => _viewModel.SavedName;

        public string PromptForName()
        {
            var dialog = new ProfileNameWindow(null);
            var result = RevitDialogHelper.ShowDialogWithOwner(
                dialog,
                new WindowInteropHelper(this).Handle,
                RevitWindowChrome.BlockingDialog);
            // A cancelled or dismissed dialog (false or null) yields null instead of a profile
            // name.
            return result == true ? dialog.ProfileName : null;
        }

        public bool Confirm(string title, string message)
        {
            var result = MessageBox.Show(this, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return result == MessageBoxResult.Yes;
        }

        public void ShowError(string message)
        {
            MessageBox.Show(this, message, "Galvoto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancel is the inverse of ConfirmClose, so a false answer keeps the window open.
            SafeCallback.Run("DuctTagRulesEditor.Closing", () => { e.Cancel = !_viewModel.ConfirmClose(); });
        }

        private void OnClosed(object sender, EventArgs e)
        {
            SafeCallback.Run("DuctTagRulesEditor.Closed", () =>
            {
                // Unhooking both handlers and clearing DataContext drops the window's links to the
                // view model after it closes.
                Closing -= OnClosing;
                Closed -= OnClosed;
                DataContext = null;
            });
        }
    }
}
