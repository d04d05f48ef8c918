/*
 * Runs the login dialog as a three-step flow of email, password and emailed code. Each user action
 * goes through RunAsync, which sets IsBusy, clears all four error slots, runs the session-manager
 * call and routes any exception through LoginErrorMessage. The message lands either under a field
 * or in the general banner. ContinueAsync looks up the email and moves to the password step or
 * requests a code; a successful password, code or browser sign-in raises RequestClose with true.
 * Requesting a code starts a one-second countdown task that gates resending, and a browser sign-in
 * holds a cancellation source that Cancel stops.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Auth;
using Galvoto.Client.Auth.Browser;

namespace Galvoto.Revit.UI.Login;

/// <summary>
/// Drives the sign-in surface: enter an email, then either type a password (existing accounts)
/// or a six-digit emailed code (trials, forgot password, first-time sign-in).
/// </summary>
public sealed class LoginViewModel : ObservableObject
{
    /// <summary>
    /// This is the minimum count of letters and digits VerifyCodeAsync requires after stripping
    /// other characters; longer input is not rejected here.
    /// </summary>
    private const int CodeLength = 6;

    private readonly IAuthSessionManager _sessionManager;
    private LoginStep _step = LoginStep.Email;
    private string _email = string.Empty;
    private string _code = string.Empty;
    private string? _emailError;
    private string? _passwordError;
    private string? _codeError;
    private string? _generalError;
    /// <summary>
    /// Holds the trimmed address the last code was requested for. SendCodeWhileBusyAsync compares
    /// it with the current email to tell a resend from a fresh request, and Subheading shows it in
    /// preference to Email.
    /// </summary>
    private string? _codeSentTo;
    /// <summary>
    /// Holds the seconds until another code may be requested, and 0 enables CanResend. Only
    /// SetResendIn changes it, so the dependent notifications always fire.
    /// </summary>
    private int _resendIn;
    /// <summary>
    /// Source for the running countdown task. It is replaced on each code request and cleared by
    /// the task itself only if it is still the current one.
    /// </summary>
    private CancellationTokenSource? _resendCountdown;
    /// <summary>
    /// Set from the server's AlreadySent answer, it switches the code-step subheading to say an
    /// earlier code is still valid.
    /// </summary>
    private bool _codeAlreadySent;
    private bool _isBusy;
    private bool _showGoogle;
    private bool _showAutodesk;
    /// <summary>
    /// Non-null only while a browser sign-in is being awaited. IsWaitingForBrowser, CanCancel and
    /// BusyText read it, and RunAsync checks it to tell a user cancellation from any other
    /// cancellation.
    /// </summary>
    private CancellationTokenSource? _browserWait;

    public LoginViewModel(IAuthSessionManager sessionManager, string? initialError = null)
    {
        _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
        // An error passed in by the caller shows in the banner from the start, and the first
        // action clears it through RunAsync.
        _generalError = initialError;
    }

    /// <summary>Raised with true on a completed sign-in and false when the dialog is cancelled.</summary>
    public event Action<bool>? RequestClose;

    public LoginStep Step
    {
        get => _step;
        private set
        {
            // SetProperty returns false when the step did not change, so the dependent
            // notifications are skipped.
            if (!SetProperty(ref _step, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsEmailStep));
            OnPropertyChanged(nameof(IsPasswordStep));
            OnPropertyChanged(nameof(IsCodeStep));
            OnPropertyChanged(nameof(Heading));
            OnPropertyChanged(nameof(Subheading));
        }
    }

    public bool IsEmailStep => Step == LoginStep.Email;
    public bool IsPasswordStep => Step == LoginStep.Password;
    public bool IsCodeStep => Step == LoginStep.Code;

    public string Heading => Step switch
    {
        LoginStep.Password => "Enter your password",
        LoginStep.Code => "Check your email",
        _ => "Sign in or start your free trial",
    };

    public string Subheading => Step switch
    {
        LoginStep.Password => Email.Trim(),
        LoginStep.Code => _codeAlreadySent
            ? "A code went to " + (_codeSentTo ?? Email.Trim()) + " moments ago. Use that one; it works for 10 minutes."
            : "We sent a 6-digit code to " + (_codeSentTo ?? Email.Trim()) + ". It works for 10 minutes.",
        _ => "Enter your work email. New emails get a 15-day free trial, no card needed.",
    };

    public string Email
    {
        get => _email;
        set
        {
            // Editing the email clears only its own error; the other error slots are cleared by
            // the next action.
            if (SetProperty(ref _email, value))
            {
                EmailError = null;
            }
        }
    }

    public string Code
    {
        get => _code;
        set
        {
            if (SetProperty(ref _code, value))
            {
                CodeError = null;
            }
        }
    }

    public string? EmailError
    {
        get => _emailError;
        private set
        {
            if (SetProperty(ref _emailError, value))
            {
                OnPropertyChanged(nameof(HasEmailError));
            }
        }
    }

    public bool HasEmailError => !string.IsNullOrWhiteSpace(EmailError);

    public string? PasswordError
    {
        get => _passwordError;
        private set
        {
            if (SetProperty(ref _passwordError, value))
            {
                OnPropertyChanged(nameof(HasPasswordError));
            }
        }
    }

    public bool HasPasswordError => !string.IsNullOrWhiteSpace(PasswordError);

    public string? CodeError
    {
        get => _codeError;
        private set
        {
            if (SetProperty(ref _codeError, value))
            {
                OnPropertyChanged(nameof(HasCodeError));
            }
        }
    }

    public bool HasCodeError => !string.IsNullOrWhiteSpace(CodeError);

    public string? GeneralError
    {
        get => _generalError;
        private set
        {
            if (SetProperty(ref _generalError, value))
            {
                OnPropertyChanged(nameof(HasGeneralError));
            }
        }
    }

    public bool HasGeneralError => !string.IsNullOrWhiteSpace(GeneralError);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(CanResend));
            }
        }
    }

    public bool CanResend => !IsBusy && _resendIn == 0;

    /// <summary>
    /// Example: with 42 seconds left the label reads "send a new code in 42s".
    /// </summary>
    public string ResendLabel => _resendIn <= 0 ? "send a new code" : $"send a new code in {_resendIn}s";

    /// <summary>
    /// Whether each identity-provider button is offered. Filled in from the server by
    /// <see cref="LoadProvidersAsync"/>; until that answers they stay hidden.
    /// </summary>
    public bool ShowGoogle
    {
        get => _showGoogle;
        private set
        {
            if (SetProperty(ref _showGoogle, value))
            {
                OnPropertyChanged(nameof(HasProviders));
            }
        }
    }

    public bool ShowAutodesk
    {
        get => _showAutodesk;
        private set
        {
            if (SetProperty(ref _showAutodesk, value))
            {
                OnPropertyChanged(nameof(HasProviders));
            }
        }
    }

    public bool HasProviders => ShowGoogle || ShowAutodesk;

    public bool IsWaitingForBrowser => _browserWait != null;

    /// <summary>
    /// The cancel button stays enabled during a browser wait even though IsBusy is true, because
    /// Cancel then stops the wait instead of closing the dialog.
    /// </summary>
    public bool CanCancel => !IsBusy || IsWaitingForBrowser;

    public string BusyText => IsWaitingForBrowser
        ? "Finish signing in in your browser..."
        : "Working...";

    /// <summary>
    /// Asks the server which providers it has configured so the dialog only offers buttons
    /// that can complete. A failed request hides both buttons.
    /// </summary>
    public async Task LoadProvidersAsync()
    {
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context, so the setters below
            // raise their notifications there.
            var configured = await _sessionManager.GetSignInProvidersAsync().ConfigureAwait(true);
            ShowGoogle = configured.Contains("google");
            ShowAutodesk = configured.Contains("autodesk");
        }
        catch
        {
            // Any failure leaves both buttons hidden rather than offering providers that may not
            // complete.
            ShowGoogle = false;
            ShowAutodesk = false;
        }
    }

    /// <summary>
    /// Keeps a cancellation source for the whole call and exposes it through _browserWait so Cancel
    /// can stop the wait. The finally block clears it whether the sign-in succeeded, failed or was
    /// cancelled.
    /// </summary>
    public async Task SignInWithProviderAsync(string provider)
    {
        if (IsBusy)
        {
            return;
        }

        // The using disposes the source when the method returns, after finally has already cleared
        // _browserWait, so CancelBrowserSignIn no longer reaches it.
        using var wait = new CancellationTokenSource();
        _browserWait = wait;
        RaiseBrowserWaitChanged();

        try
        {
            // An empty trimmed email is sent as null, so the provider gets no hint.
            var hint = Email.Trim();
            await RunAsync(async () =>
            {
                await _sessionManager
                    .SignInWithBrowserAsync(provider, hint.Length > 0 ? hint : null, wait.Token)
                    .ConfigureAwait(true);
                RequestClose?.Invoke(true);
            }).ConfigureAwait(true);
        }
        finally
        {
            _browserWait = null;
            RaiseBrowserWaitChanged();
        }
    }

    /// <summary>
    /// Cancels a waiting browser sign-in. Safe to call at any time, including after the wait
    /// has already finished (it does nothing then).
    /// </summary>
    public void CancelBrowserSignIn() => _browserWait?.Cancel();

    public async Task ContinueAsync()
    {
        // Validation runs before RunAsync, so a bad address sets EmailError without clearing other
        // errors or touching IsBusy.
        if (IsBusy || !TryValidateEmail())
        {
            return;
        }

        await RunAsync(async () =>
        {
            // A lookup failure is an error, not an answer: "no password" would send a returning
            // customer down the trial path, which is the worst possible message to show them.
            var method = await _sessionManager.LookupEmailAsync(Email.Trim()).ConfigureAwait(true);
            // Any other SignInMethod value takes the emailed-code path.
            if (method == SignInMethod.Password)
            {
                Step = LoginStep.Password;
            }
            else
            {
                // This runs inside the same RunAsync, so IsBusy stays true across both the lookup
                // and the code request.
                await SendCodeWhileBusyAsync().ConfigureAwait(true);
            }
        }).ConfigureAwait(true);
    }

    public async Task SignInWithPasswordAsync(string password)
    {
        if (IsBusy)
        {
            return;
        }

        // Only an empty password is rejected locally; a whitespace-only password is sent to the
        // server.
        if (string.IsNullOrEmpty(password))
        {
            PasswordError = "Enter your password.";
            return;
        }

        // Credential errors land under the password box, and other failures go to the banner.
        await RunAsync(async () =>
        {
            await _sessionManager.LoginAsync(Email.Trim(), password).ConfigureAwait(true);
            RequestClose?.Invoke(true);
        }, onFieldError: error => PasswordError = error).ConfigureAwait(true);
    }

    public async Task UseCodeInsteadAsync()
    {
        if (IsBusy)
        {
            return;
        }

        await RunAsync(SendCodeWhileBusyAsync).ConfigureAwait(true);
    }

    public async Task VerifyCodeAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Pasted codes often carry a trailing newline or display spacing.
        var code = new string(Code.Where(char.IsLetterOrDigit).ToArray());
        // Example: a pasted " 123 456" plus a newline becomes "123456", six characters, and
        // passes. "12 34" becomes "1234" and is rejected without a server call.
        if (code.Length < CodeLength)
        {
            CodeError = "Enter the " + CodeLength + "-digit code from the email.";
            return;
        }

        await RunAsync(async () =>
        {
            // The cleaned code is sent, while the Code text is left as typed.
            await _sessionManager.SignInWithEmailCodeAsync(Email.Trim(), code).ConfigureAwait(true);
            RequestClose?.Invoke(true);
        }, onFieldError: error => CodeError = error).ConfigureAwait(true);
    }

    public async Task ResendCodeAsync()
    {
        // CanResend also checks IsBusy, so this one guard covers both a running action and an
        // unfinished countdown.
        if (!CanResend)
        {
            return;
        }

        await RunAsync(SendCodeWhileBusyAsync).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns to the email step unless an operation is running.
    /// </summary>
    public void Back()
    {
        if (IsBusy)
        {
            return;
        }

        // Errors, code text and the record of the last sent code are all reset, so the next
        // continue treats any email as a fresh request.
        ClearErrors();
        Code = string.Empty;
        _codeSentTo = null;
        _codeAlreadySent = false;
        Step = LoginStep.Email;
    }

    /// <summary>
    /// Cancels an in-flight browser sign-in, or closes the dialog when nothing is running.
    /// </summary>
    public void Cancel()
    {
        // During a browser wait Cancel only stops the wait. The dialog stays open, and RunAsync's
        // filtered catch returns it to idle.
        if (IsWaitingForBrowser)
        {
            CancelBrowserSignIn();
            return;
        }

        // While any other action is running, Cancel does nothing.
        if (!IsBusy)
        {
            RequestClose?.Invoke(false);
        }
    }

    private async Task SendCodeWhileBusyAsync()
    {
        var email = Email.Trim();
        // A resend means the code step is showing and the last code went to this same address;
        // only then is the typed code kept.
        var resent = Step == LoginStep.Code && _codeSentTo == email;
        // If the request throws, none of the state below changes and the step stays as it was.
        var result = await _sessionManager.RequestEmailCodeAsync(email).ConfigureAwait(true);
        _codeSentTo = email;
        _codeAlreadySent = result.AlreadySent;
        if (!resent)
        {
            Code = string.Empty;
        }

        // The server's wait is rounded up to whole seconds, so 29.2 s becomes 30 and the button
        // never enables early.
        StartResendCountdown((int)Math.Ceiling(result.ResendAfter.TotalSeconds));
        Step = LoginStep.Code;
        // Raised explicitly because setting Step to Code while already on Code raises nothing, yet
        // the address or AlreadySent may have changed.
        OnPropertyChanged(nameof(Subheading));
    }

    /// <summary>
    /// Ends the resend countdown. Call when the dialog closes so a cancelled dialog does not
    /// leave a timer running against a disposed view model.
    /// </summary>
    public void StopResendCountdown()
    {
        // The field is cleared before cancelling, so the task's finally sees it is no longer
        // current and leaves any newer countdown alone.
        var existing = _resendCountdown;
        _resendCountdown = null;
        existing?.Cancel();
    }

    private void StartResendCountdown(int seconds)
    {
        StopResendCountdown();
        var countdown = new CancellationTokenSource();
        _resendCountdown = countdown;
        // The task is not awaited; it reports through SetResendIn on the UI context. A negative
        // wait is clamped to 0.
        _ = RunResendCountdownAsync(Math.Max(0, seconds), countdown);
    }

    private async Task RunResendCountdownAsync(int seconds, CancellationTokenSource countdown)
    {
        try
        {
            // Counts down inclusively: for 3 it shows 3, 2, 1 and 0, one second apart, and stops
            // at 0 without a final delay.
            for (var left = seconds; left >= 0; left--)
            {
                SetResendIn(left);
                if (left == 0)
                {
                    break;
                }

                await Task.Delay(TimeSpan.FromSeconds(1), countdown.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // The countdown was stopped; nothing to update.
        }
        catch
        {
            // A failed timer must never reach Revit's thread; resend is simply allowed again.
            SetResendIn(0);
        }
        finally
        {
            // Only the countdown that is still current clears the field, so a stopped one
            // finishing late does not erase its replacement.
            if (ReferenceEquals(_resendCountdown, countdown))
            {
                _resendCountdown = null;
            }

            // Each task disposes its own source, while StopResendCountdown only cancels it.
            countdown.Dispose();
        }
    }

    private void SetResendIn(int seconds)
    {
        // Notifications are skipped when the value is unchanged, for example 0 set again after 0.
        if (_resendIn == seconds)
        {
            return;
        }

        _resendIn = seconds;
        OnPropertyChanged(nameof(CanResend));
        OnPropertyChanged(nameof(ResendLabel));
    }

    private bool TryValidateEmail()
    {
        var email = Email.Trim();
        if (email.Length == 0)
        {
            EmailError = "Enter your email.";
            return false;
        }

        var at = email.IndexOf('@');
        // This requires exactly one '@' that is neither first nor last, plus no spaces. "a@b"
        // passes, while "@b", "a@", "a@b@c" and "a b@c" fail; nothing else about the domain is
        // checked.
        if (at <= 0 || at == email.Length - 1 || email.IndexOf('@', at + 1) >= 0 || email.Contains(' '))
        {
            EmailError = "Enter a valid email address.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every server-facing action goes through here. IsBusy is set first so the callers' guards
    /// turn away repeated clicks, and finally resets it on every path.
    /// </summary>
    private async Task RunAsync(Func<Task> action, Action<string>? onFieldError = null)
    {
        IsBusy = true;
        ClearErrors();

        try
        {
            // A cancellation is silenced only when the browser wait was cancelled. Any other
            // cancellation falls to the general handler and shows the generic processing text.
            await action().ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_browserWait?.IsCancellationRequested == true)
        {
            // The customer cancelled the browser sign-in; the dialog returns to idle silently.
        }
        catch (Exception exception)
        {
            var message = LoginErrorMessage.FromException(exception);
            // A field error goes to the callback only when the caller passed one. ContinueAsync
            // and the code requests pass none, so even a field-type code shows in the banner
            // there.
            if (onFieldError != null && LoginErrorMessage.IsFieldError(exception))
            {
                onFieldError(message);
            }
            else
            {
                GeneralError = message;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RaiseBrowserWaitChanged()
    {
        OnPropertyChanged(nameof(IsWaitingForBrowser));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(BusyText));
    }

    /// <summary>
    /// Each setter also raises its matching Has… flag, so the error displays hide together.
    /// </summary>
    private void ClearErrors()
    {
        EmailError = null;
        PasswordError = null;
        CodeError = null;
        GeneralError = null;
    }
}
