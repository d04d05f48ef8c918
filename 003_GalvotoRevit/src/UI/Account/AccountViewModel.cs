/*
 * Supplies the account dialog's bindings: name, email, initials and subscription text derived from
 * the auth session's current user and trial, plus an optional version label and commands for
 * signing out, opening the account page and opening three fixed web pages. IsBusy gates sign-out
 * and the account-page command, and its setter re-raises both commands' availability so their
 * buttons disable while either operation runs. Sign-out runs to completion on the calling thread,
 * refreshes the ribbon account button and raises RequestClose for the hosting window. The
 * account-page link is fetched asynchronously, with a sign-in URL used when the fetch fails.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Auth.Browser;
using Galvoto.Client.Trials;
using Galvoto.Revit.Infrastructure;

namespace Galvoto.Revit.UI.Account
{
    /// <summary>
    /// Backs the account dialog.
    /// </summary>
    public sealed class AccountViewModel : ObservableObject
    {
        private readonly IAuthSessionManager _sessionManager;
        private readonly string? _packVersion;
        /// <summary>
        /// Shared by SignOut and OpenAccountPageAsync, so only one of them can run at a time.
        /// </summary>
        private bool _isBusy;

        public AccountViewModel(IAuthSessionManager sessionManager, string? packVersion = null)
        {
            _sessionManager = sessionManager ?? throw new ArgumentNullException(nameof(sessionManager));
            // A whitespace-only version becomes null, which makes HasVersion false, while " 2.1 "
            // is stored as "2.1".
            _packVersion = string.IsNullOrWhiteSpace(packVersion)
                ? null
                : packVersion.Trim();

            // Only these two commands watch IsBusy; the three link commands can always execute.
            SignOutCommand = new DelegateCommand(SignOut, () => !IsBusy);
            // The command does not await the async method; it starts it through
            // SafeCallback.FireAndForget under a named handler.
            OpenAccountPageCommand = new DelegateCommand(
                () => SafeCallback.FireAndForget(
                    "Account.OpenAccountPage",
                    OpenAccountPageAsync),
                () => !IsBusy);
            OpenHomepageCommand = new DelegateCommand(() => OpenUrl(HomepageUrl));
            OpenFounderMeetingCommand = new DelegateCommand(() => OpenUrl(FounderMeetingUrl));
            OpenPrivacyPolicyCommand = new DelegateCommand(() => OpenUrl(PrivacyPolicyUrl));
        }

        public event Action? RequestClose;

        /// <summary>
        /// Null when there is no current session or no user, and the display properties below each
        /// fall back for that case.
        /// </summary>
        private string? Email => _sessionManager.Current?.User?.Email;

        public string DisplayName => string.IsNullOrWhiteSpace(Email)
            ? "Signed in"
            : AccountDisplay.NameFromEmail(Email);

        public string DisplayEmail => string.IsNullOrWhiteSpace(Email) ? "Email unavailable" : Email!;

        public string Initials => AccountDisplay.InitialsFromEmail(Email);

        public string SubscriptionType
        {
            get
            {
                // With no trial on the session, the paid subscription label is shown.
                TrialInfo? trial = _sessionManager.Current?.Trial;
                if (trial is null)
                {
                    return "GalvoTo Pro";
                }

                // Negative counts clamp to zero, so -3 reads "0 days remaining", and only exactly
                // 1 takes the singular "day".
                int daysRemaining = Math.Max(0, trial.DaysRemaining);
                string unit = daysRemaining == 1 ? "day" : "days";
                return $"Free trial · {daysRemaining} {unit} remaining";
            }
        }

        /// <summary>
        /// The pack version, prefixed for display, or <see langword="null"/> when no version was
        /// supplied — in which case <see cref="HasVersion"/> is false.
        /// </summary>
        public string? VersionLabel => _packVersion is null ? null : "Version " + _packVersion;

        public bool HasVersion => _packVersion is not null;

        public string HomepageUrl => "https://www.vendor.example";

        public string FounderMeetingUrl => "https://cal.com/founder-example";

        public string PrivacyPolicyUrl => "https://vendor.example/privacy-policy";

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Availability is re-raised only when SetProperty reports a real change, so
                // setting the same value twice does not refresh the buttons.
                if (SetProperty(ref _isBusy, value))
                {
                    ((DelegateCommand)SignOutCommand).RaiseCanExecuteChanged();
                    ((DelegateCommand)OpenAccountPageCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand OpenHomepageCommand { get; }

        public ICommand OpenFounderMeetingCommand { get; }

        public ICommand OpenPrivacyPolicyCommand { get; }

        public ICommand OpenAccountPageCommand { get; }

        public ICommand SignOutCommand { get; }

        private void SignOut()
        {
            // Guards against a second invocation while an operation is running, for example before
            // the buttons have re-queried their availability.
            if (IsBusy)
            {
                return;
            }

            // Setting this before the blocking call disables both gated buttons for the duration
            // of the logout.
            IsBusy = true;
            try
            {
                // The call blocks until logout finishes. Exceptions other than
                // GalvotoApiException propagate, but the finally block still refreshes the ribbon
                // and closes the dialog.
                _sessionManager.LogoutAsync().GetAwaiter().GetResult();
            }
            catch (GalvotoApiException apiException)
            {
                // A failed revoke is contained without a dialog; the dialog closes regardless.
                SafeCallback.ContainWithoutDialog(
                    handler: "Account.SignOut.Revoke",
                    exception: apiException);
            }
            finally
            {
                // The header avatar reflects the signed-out session now.
                RibbonAccountButtonState.Refresh(_sessionManager);

                // Busy is cleared before RequestClose, so a handler that closes the window sees
                // the commands enabled again.
                IsBusy = false;
                RequestClose?.Invoke();
            }
        }

        private async Task OpenAccountPageAsync()
        {
            // Re-entrance guard, matching the one in SignOut.
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            string url;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the IsBusy setter and
                // Process.Start run back on the dialog's thread.
                url = await _sessionManager
                    .CreateAccountPageLinkAsync()
                    .ConfigureAwait(true);
            }
            catch (Exception error) when (
                error is GalvotoApiException or SessionEndedException
                    or System.Net.Http.HttpRequestException
                    or TaskCanceledException)
            {
                // Only the four listed exception types fall back here; any other exception
                // propagates out of the task to the FireAndForget wrapper, and no URL is opened.
                SafeCallback.ContainWithoutDialog("Account.OpenAccountPage.Link", error);
                // The fallback sends the user to sign in on the site base, with a next path that
                // leads to the account page.
                url = new Uri(LoopbackBrowserSignIn.ResolveSiteBase(), "signin?next=/account").ToString();
            }
            finally
            {
                // Busy is cleared before the URL is opened, and also when an unlisted exception
                // propagates.
                IsBusy = false;
            }

            OpenUrl(url);
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the shell, which opens it with the default handler;
            // exceptions from Process.Start are not caught here.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}
