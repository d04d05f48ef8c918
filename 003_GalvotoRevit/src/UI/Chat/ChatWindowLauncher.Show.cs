/*
 * Keeps one Messages window at a time in the shared _window field: a second call activates the
 * open window, and otherwise a new view model and window are built over the ChatSync service and
 * shown without blocking.
 */
using Galvoto.Revit.Chat;
using Microsoft.Extensions.DependencyInjection;

namespace Galvoto.Revit.UI.Chat;

internal static partial class ChatWindowLauncher
{
    /// <summary>Opens the Messages window over Revit, or brings the open one to the front.</summary>
    public static void Show(IntPtr revitWindowHandle)
    {
        if (_window is { } open)
        {
            open.Activate();
            return;
        }

        var sync = GalvotoApplication.EnsureServices().GetRequiredService<ChatSync>();
        var viewModel = new ChatViewModel(sync);
        ChatWindow window;
        try
        {
            window = new ChatWindow(viewModel);
        }
        catch
        {
            // The window never took ownership of the view model, so it is disposed here before the
            // exception is rethrown.
            viewModel.Dispose();
            throw;
        }

        RevitDialogHelper.SetOwner(window, revitWindowHandle, RevitWindowChrome.ParkablePanel);
        window.Closed += (_, _) =>
        {
            // The reference check keeps a late Closed from an older window from clearing a newer
            // window stored in _window.
            if (ReferenceEquals(_window, window)) _window = null;
        };
        _window = window;
        window.Show();
    }
}
