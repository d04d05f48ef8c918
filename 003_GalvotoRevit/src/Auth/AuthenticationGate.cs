using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using Galvoto.Client.Auth;
using Galvoto.Compute.Logging;
using Galvoto.Revit.Runtime;
using Galvoto.Revit.UI;
using Galvoto.Revit.UI.Login;

namespace Galvoto.Revit.Auth;

/// <summary>
/// Sign-in gate of the licensed commands: a signed-in or restored session passes; otherwise the
/// sign-in window is shown and the command goes on only when it ends signed in.
/// </summary>
public sealed class AuthenticationGate
{
    private readonly IAuthSessionManager _sessionManager;

    public AuthenticationGate(IAuthSessionManager sessionManager)
    {
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
    }

    public bool EnsureAuthenticated(UIApplication? application = null)
    {
        if (_sessionManager.IsAuthenticated)
            return true;

        try
        {
            if (_sessionManager.TryRestoreAsync().GetAwaiter().GetResult())
                return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Logger.Warn($"Restoring the Galvoto session failed: {ex.Message}");
        }

        try
        {
            ShowSignInWindow(_sessionManager, RevitWindowHandle.GetHandle(application));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trail.Fail("Auth.SignInWindow", ex);
            TaskDialog.Show(
                "Galvoto sign-in",
                "The Galvoto sign-in window could not be opened, so the command was not started. " + ex.Message);
            return false;
        }

        return _sessionManager.IsAuthenticated;
    }

    /// <summary>Kept apart so a runtime without WPF fails on this call, inside the caller's catch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowSignInWindow(IAuthSessionManager sessionManager, IntPtr owner)
    {
        var window = new LoginWindow(new LoginViewModel(sessionManager));
        RevitDialogHelper.ShowDialogWithOwner(window, owner, RevitWindowChrome.BlockingDialog);
    }
}
