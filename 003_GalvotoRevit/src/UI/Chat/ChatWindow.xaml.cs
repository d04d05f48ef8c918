/*
 * The Messages window's code-behind wires ChatViewModel events to scrolling, marking messages read
 * and closing. Loading, marking read, sending and retrying are started through
 * SafeCallback.FireAndForget, so the UI thread does not wait on them. The window subscribes to
 * three view model events in its constructor and removes them on Closed, and only then disposes
 * the view model it was given.
 */
using System.ComponentModel;
using System.Windows;
using Galvoto.Revit.Infrastructure;
using ui = Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.Chat;

/// <summary>The Messages window over <see cref="ChatViewModel"/>; closing it disposes the view model.</summary>
public partial class ChatWindow : ui.FluentWindow
{
    private readonly ChatViewModel _viewModel;

    public ChatWindow(ChatViewModel viewModel)
    {
        // The view model is checked and stored before InitializeComponent, so the handlers never
        // see a null field.
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        DataContext = viewModel;
        viewModel.RowsRebuilt += OnRowsRebuilt;
        viewModel.SignedOut += OnSignedOut;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The handler removes itself so it runs only once, then scrolls to the newest message
        // before the load starts.
        Loaded -= OnLoaded;
        ThreadScroller.ScrollToEnd();
        SafeCallback.FireAndForget("Chat.Load", async () =>
        {
            // The two awaits run in order, so the selected conversation is marked read only after
            // the load finishes.
            await _viewModel.LoadAsync();
            await _viewModel.MarkSelectedReadAsync();
        });
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every change of selection marks the newly selected conversation as read.
        if (e.PropertyName == nameof(ChatViewModel.Selected))
            SafeCallback.FireAndForget("Chat.MarkRead", _viewModel.MarkSelectedReadAsync);
    }

    private void OnRowsRebuilt(object? sender, RowsRebuiltEventArgs e)
    {
        // Only rebuilds that ask to jump to the newest message scroll; any other rebuild keeps the
        // reader's scroll position.
        if (e.JumpToNewest)
            SafeCallback.Run("Chat.RowsRebuilt", () => ThreadScroller.ScrollToEnd());
    }

    private void OnSignedOut(object? sender, EventArgs e)
    {
        SafeCallback.Run("Chat.SignedOut", Close);
    }

    private void SendButton_OnClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.FireAndForget("Chat.Send", _viewModel.SendDraftAsync);
        // The focus goes back to the draft box at once; the send goes on in the background.
        DraftBox.Focus();
    }

    private void RetryButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The Retry button sits inside a row template, so its DataContext is the message row to
        // retry; any other sender does nothing.
        if ((sender as FrameworkElement)?.DataContext is MessageRowViewModel row)
            SafeCallback.FireAndForget("Chat.Retry", () => _viewModel.RetryAsync(row));
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The handlers are removed before disposal, so the view model keeps no references to the
        // closed window.
        _viewModel.RowsRebuilt -= OnRowsRebuilt;
        _viewModel.SignedOut -= OnSignedOut;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.Dispose();
    }
}
