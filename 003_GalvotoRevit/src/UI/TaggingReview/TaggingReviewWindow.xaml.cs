/*
 * Hosts the tagging-review list for a ReviewPanelViewModel and ties the window's lifetime to it.
 * The rows are bound only after the first frame renders, so the loading mark shows until then.
 * Closing is refused while a resolve is pending, unless the session store forces it. Once closed,
 * the window disposes itself, unhooking its handlers and disposing the view model.
 */
using System.Windows;
using Galvoto.Revit.Infrastructure;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.TaggingReview;

/// <summary>
/// Tagging review window bound to a <see cref="ReviewPanelViewModel"/>.
/// </summary>
public partial class TaggingReviewWindow : FluentWindow
{
    private readonly ReviewPanelViewModel _viewModel;
    private bool _isDisposed;
    /// <summary>
    /// Set only by CloseForSession, so that OnClosing lets that close through even while a resolve
    /// is pending.
    /// </summary>
    private bool _closingSession;

    public TaggingReviewWindow(ReviewPanelViewModel viewModel)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        LoadingMark.Source = WindowBranding.GetMarkSource(128);

        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = _viewModel;
        _viewModel.RequestClose += OnRequestClose;
        ContentRendered += OnReviewFirstFrame;
        Closed += OnClosed;
    }

    /// <summary>
    /// True once DisposeCore has run; the idle-show launcher checks it so that a window closed
    /// while its show was queued is never shown.
    /// </summary>
    internal bool IsClosed => _isDisposed;

    private void OnReviewFirstFrame(object? sender, EventArgs e) =>
        SafeCallback.Run("TaggingReview.FirstFrameRendered", () =>
        {
            ContentRendered -= OnReviewFirstFrame;
            if (_isDisposed)
            {
                return;
            }

            // If the window was disposed before its first frame, this binding is never made.
            ReviewList.ItemsSource = _viewModel.Rows;
            LoadingMark.Visibility = Visibility.Collapsed;
        });

    public void Dispose() =>
        SafeCallback.Run("TaggingReview.Dispose", DisposeCore);

    private void DisposeCore()
    {
        if (_isDisposed)
        {
            return;
        }

        // Set first, so a repeated call returns at once and the view model is disposed only once.
        _isDisposed = true;
        ContentRendered -= OnReviewFirstFrame;
        Closed -= OnClosed;
        _viewModel.RequestClose -= OnRequestClose;
        DataContext = null;
        _viewModel.Dispose();
    }

    /// <summary>Closes the window even while a resolve is pending.</summary>
    internal void CloseForSession()
    {
        _closingSession = true;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Closes asked for by the user or by the view model are cancelled during a pending
        // resolve.
        if (!_closingSession && _viewModel.IsResolvePending)
        {
            e.Cancel = true;
        }
    }

    private void OnRequestClose() =>
        SafeCallback.Run("TaggingReview.RequestClose", Close);

    private void OnClosed(object? sender, EventArgs eventArgs) =>
        SafeCallback.Run("TaggingReview.Closed", Dispose);
}
