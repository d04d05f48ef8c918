using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Galvoto.Revit.Infrastructure;
using Wpf.Ui.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace Galvoto.Revit.UI.ConnectConduits
{
    public partial class ConnectConduitsWindow : FluentWindow
    {
        public ConnectConduitsWindow(ConnectConduitsViewModel viewModel)
        {
            InitializeComponent();
            WindowBranding.Apply(this, AppTitleBar);

            // Cap the window to the work area (already in device independent units) so that
            // on a small screen it doesn't grow past the edges.
            Width = System.Math.Min(Width, SystemParameters.WorkArea.Width);
            Height = System.Math.Min(Height, SystemParameters.WorkArea.Height);

            DataContext = viewModel;
            viewModel.Connected += OnConnected;
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Let this window's own HwndTarget use the default (hardware where available)
            // render mode for the preview viewport; it's scoped to this window only.
            SafeCallback.Run("ConnectConduits.RenderMode", () =>
            {
                if (PresentationSource.FromVisual(this) is HwndSource source
                    && source.CompositionTarget is HwndTarget target)
                    target.RenderMode = RenderMode.Default;
            });
        }

        private void OnConnected(object sender, System.EventArgs e) =>
            SafeCallback.Run("ConnectConduits.Connected", () =>
            {
                // Setting DialogResult to true before closing makes the caller's ShowDialog return
                // true.
                DialogResult = true;
                Close();
            });

        /// <summary>On Enter, commit the box's text to its binding; on Escape, revert the box
        /// to the bound value. Either way the text is selected so typing replaces it.</summary>
        private void OnEntryKeyDown(object sender, KeyEventArgs e) =>
            SafeCallback.Run("ConnectConduits.EntryKey", () =>
            {
                // Keys other than Enter and Escape fall through unhandled, so normal typing is
                // unaffected.
                if (sender is not TextBox box || (e.Key != Key.Enter && e.Key != Key.Escape))
                    return;

                // The binding is Explicit, so typed text reaches the source only on Enter. A box
                // with no binding still gets selected and handled.
                var binding = box.GetBindingExpression(TextBox.TextProperty);
                if (e.Key == Key.Enter)
                    binding?.UpdateSource();
                else
                    binding?.UpdateTarget();

                box.SelectAll();
                // Marking the key handled stops Enter and Escape from bubbling up to the window
                // once the box has used them.
                e.Handled = true;
            });

        private void OnResetView(object sender, RoutedEventArgs e) =>
            SafeCallback.Run("ConnectConduits.ResetView", Preview.FitView);
    }
}
