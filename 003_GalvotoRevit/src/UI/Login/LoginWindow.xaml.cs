/*
 * Hosts LoginViewModel in a window. Click handlers forward to the view model according to the
 * current step, then move keyboard focus to that step's input, and every handler body runs inside
 * SafeCallback under a label. RequestClose from the view model sets DialogResult and closes the
 * window. On close, the window cancels a browser wait, stops the resend countdown, detaches its
 * handlers and clears the password box, with a flag ensuring this runs once.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Galvoto.Client.Auth.Browser;
using Galvoto.Revit.Infrastructure;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI.Login;

public partial class LoginWindow : FluentWindow
{
    private readonly LoginViewModel _viewModel;
    private bool _isDisposed;

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        WindowBranding.Apply(this, AppTitleBar);
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        _viewModel.RequestClose += OnRequestClose;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        await SafeCallback.RunAsync("Login.Primary", async () =>
        {
            // The primary button's action depends on the step: password sign-in, code verification
            // or email lookup.
            switch (_viewModel.Step)
            {
                case LoginStep.Password:
                    await _viewModel.SignInWithPasswordAsync(PasswordInput.Password);
                    break;
                case LoginStep.Code:
                    await _viewModel.VerifyCodeAsync();
                    break;
                default:
                    await _viewModel.ContinueAsync();
                    break;
            }
            // This runs after the action, so focus lands on the input of whatever step the action
            // moved to.
            FocusCurrentStep();
        });
    }

    private async void OnUseCodeInsteadClick(object sender, RoutedEventArgs e)
    {
        await SafeCallback.RunAsync("Login.UseCodeInstead", async () =>
        {
            // The typed password is dropped before switching to the code path.
            PasswordInput.Password = string.Empty;
            await _viewModel.UseCodeInsteadAsync();
            FocusCurrentStep();
        });
    }

    private async void OnResendCodeClick(object sender, RoutedEventArgs e)
    {
        await SafeCallback.RunAsync("Login.ResendCode", async () =>
        {
            await _viewModel.ResendCodeAsync();
            FocusCurrentStep();
        });
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("Login.Back", () =>
        {
            PasswordInput.Password = string.Empty;
            _viewModel.Back();
            FocusCurrentStep();
        });
    }

    private void FocusCurrentStep()
    {
        // Queued at Input priority, below data binding and render, so the new step's control is
        // already shown when it is focused.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
        {
            SafeCallback.Run("Login.Focus", () =>
            {
                switch (_viewModel.Step)
                {
                    case LoginStep.Password:
                        PasswordInput.Focus();
                        break;
                    case LoginStep.Code:
                        CodeInput.Focus();
                        break;
                    default:
                        EmailInput.Focus();
                        break;
                }
            });
        }));
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) =>
        SafeCallback.Run("Login.Cancel", () => _viewModel.Cancel());

    private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("Login.ForgotPassword", () =>
        {
            // A relative Uri keeps the base's path only if that path ends in a slash; otherwise
            // "forgot-password" replaces its last segment.
            var url = new Uri(LoopbackBrowserSignIn.ResolveSiteBase(), "forgot-password").ToString();
            // UseShellExecute opens the address in the default browser, and the returned process
            // handle is disposed straight away.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        });
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        SafeCallback.Run("Login.Loaded", () =>
        {
            EmailInput.Focus();
            // Provider loading is not awaited, so the window shows immediately with both provider
            // buttons hidden until the answer arrives.
            SafeCallback.FireAndForget("Login.LoadProviders", () => _viewModel.LoadProvidersAsync());
        });
    }

    private void OnProviderClick(object sender, RoutedEventArgs e)
    {
        SafeCallback.Run("Login.ProviderClick", () =>
        {
            // The provider name comes from the button's Tag, and a sender without a string Tag
            // does nothing.
            if (sender is not System.Windows.FrameworkElement { Tag: string provider })
            {
                return;
            }

            // The wait can last until the browser finishes, so it runs in the background while the
            // click handler returns at once.
            SafeCallback.FireAndForget("Login.Provider", async () =>
            {
                await _viewModel.SignInWithProviderAsync(provider);

                // The browser took focus away; put the dialog back once the wait ends.
                if (!_isDisposed)
                {
                    // The _isDisposed check stops a closed window from being activated when a
                    // cancelled wait returns.
                    Activate();
                }
            });
        });
    }

    private void OnRequestClose(bool result)
    {
        SafeCallback.Run("Login.RequestClose", () =>
        {
            // The password box is emptied on both success and cancellation.
            PasswordInput.Password = string.Empty;
            DialogResult = result;
            Close();
        });
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        SafeCallback.Run("Login.Closed", () =>
        {
            // The same flag also tells the provider-click continuation not to activate the window.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // A still-waiting browser sign-in must not outlive the window it was waiting for.
            _viewModel.CancelBrowserSignIn();
            _viewModel.StopResendCountdown();
            Loaded -= OnLoaded;
            Closed -= OnClosed;
            // Detaching RequestClose keeps a late result from the view model from calling into the
            // closed window.
            _viewModel.RequestClose -= OnRequestClose;
            // Clearing DataContext detaches the bindings from the view model.
            DataContext = null;
            PasswordInput.Password = string.Empty;
        });
    }
}
