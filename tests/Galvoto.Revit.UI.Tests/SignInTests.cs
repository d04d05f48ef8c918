/*
 * Drives LoginViewModel through its email, password and code steps against FakeSessionManager. It
 * also checks how AccountViewModel presents the signed-in user's trial. Server failures arrive as
 * GalvotoApiException carrying a status and an error code. The tests check which message each one
 * maps to and which field shows it. Each test builds its own fake session, so no state carries
 * between them.
 */
using System.Net;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Trials;
using Galvoto.Revit.UI.Account;
using Galvoto.Revit.UI.Login;
using Xunit;

namespace Galvoto.Revit.UI.Tests;

public sealed class SignInTests
{
    /// <summary>
    /// Known codes, including the ACCOUNT_DISABLED alias, map to fixed messages whatever the
    /// server's text. An unknown code with a status shows the server's message. One with no status
    /// is treated as the service being unreachable.
    /// </summary>
    [Theory]
    [InlineData("AUTH_ACCOUNT_DISABLED", 403, "This account is unavailable. Contact help@support.example.")]
    [InlineData("ACCOUNT_DISABLED", 403, "This account is unavailable. Contact help@support.example.")]
    [InlineData("AUTH_REFRESH_INVALID", 401, "Your saved session is no longer valid. Sign in again.")]
    [InlineData("TRIAL_ALREADY_USED", 403, "This device has already used its 15-day free trial. Contact help@support.example to extend access.")]
    [InlineData("TRIAL_DEVICE_BLOCKED", 403, "This device is blocked from trial access. Contact help@support.example.")]
    [InlineData("TRIAL_DEVICE_EMAIL_MISMATCH", 409, "This device already has a free trial linked to another email. Sign in with that email or contact help@support.example.")]
    [InlineData("TRIAL_EMAIL_ALREADY_USED", 409, "This email already has Galvoto access. Sign in or contact help@support.example.")]
    [InlineData("CODE_RATE_LIMITED", 429, "Too many codes were sent to this email. Wait a few minutes, then try again.")]
    [InlineData("CODE_SEND_FAILED", 502, "We could not send the email just now. Try again in a minute.")]
    [InlineData("TRIAL_UPDATE_REQUIRED", 426, "This version of GalvoTo is out of date. Update it from downloads.example to start your trial.")]
    [InlineData("SOMETHING_NEW", 500, "server says no")]
    [InlineData("SOMETHING_NEW", null, "Galvoto could not reach the sign-in service. Check your internet connection and try again.")]
    public async Task A_server_error_on_the_email_step_shows_its_message(string code, int? status, string expected)
    {
        var session = new FakeSessionManager
        {
            Lookup = _ => throw new GalvotoApiException("server says no", (HttpStatusCode?)status, code),
        };
        var viewModel = new LoginViewModel(session) { Email = "jane.doe@example.com" };

        await viewModel.ContinueAsync();

        Assert.Equal(expected, viewModel.GeneralError);
        Assert.Equal(LoginStep.Email, viewModel.Step);
    }

    [Fact]
    public async Task A_wrong_password_shows_under_the_password_and_the_code_path_replaces_it()
    {
        var session = new FakeSessionManager
        {
            Lookup = _ => SignInMethod.Password,
            Login = (_, _) => throw new GalvotoApiException("bad", HttpStatusCode.Unauthorized, "AUTH_INVALID_CREDENTIALS"),
        };
        // The surrounding spaces are trimmed before a code is requested, as CodesRequestedFor
        // later shows.
        var viewModel = new LoginViewModel(session) { Email = " jane.doe@example.com " };

        await viewModel.ContinueAsync();
        Assert.Equal(LoginStep.Password, viewModel.Step);

        await viewModel.SignInWithPasswordAsync("wrong");
        // Invalid credentials appear under the password field, not as a general error.
        Assert.Equal("The email or password is incorrect. Check both fields and try again.", viewModel.PasswordError);
        Assert.Null(viewModel.GeneralError);

        // Switching to the code path requests a code for the trimmed email and clears the password
        // error.
        await viewModel.UseCodeInsteadAsync();
        Assert.Equal(LoginStep.Code, viewModel.Step);
        Assert.Equal(["jane.doe@example.com"], session.CodesRequestedFor);
        Assert.Null(viewModel.PasswordError);

        // Back from the code step goes straight to the email step, not to the password step.
        viewModel.Back();
        Assert.Equal(LoginStep.Email, viewModel.Step);
    }

    [Fact]
    public async Task A_new_email_signs_in_through_the_code_and_gets_its_trial()
    {
        var now = DateTimeOffset.UtcNow;
        string? verified = null;
        var session = new FakeSessionManager
        {
            Lookup = _ => SignInMethod.EmailCode,
            CodeSignIn = (email, code) =>
            {
                verified = email + " " + code;
                return new AuthSession("token", now.AddHours(1), new ApiUser("u-2", email), new TrialInfo(now, now.AddDays(15), 15));
            },
        };
        var viewModel = new LoginViewModel(session) { Email = "new.user@example.com" };
        var closed = false;
        // RequestClose passes whether sign-in succeeded, and closed takes that value.
        viewModel.RequestClose += signedIn => closed = signedIn;

        await viewModel.ContinueAsync();
        Assert.Equal(LoginStep.Code, viewModel.Step);
        Assert.Equal(["new.user@example.com"], session.CodesRequestedFor);

        // Spaces and the newline are stripped before verification, so the delegate receives
        // 123456.
        viewModel.Code = " 123 456\n";
        await viewModel.VerifyCodeAsync();

        Assert.True(closed);
        Assert.Equal("new.user@example.com 123456", verified);
        // The account view reads the session that SignInWithEmailCodeAsync stored in Current, and
        // its 15 remaining days show in the subscription text.
        Assert.Equal("Free trial · 15 days remaining", new AccountViewModel(session, "1.2.3").SubscriptionType);
    }

    /// <summary>
    /// A count of 1 uses the singular "day", and a negative count such as -2 is shown as 0.
    /// </summary>
    [Theory]
    [InlineData(12, "Free trial · 12 days remaining")]
    [InlineData(1, "Free trial · 1 day remaining")]
    [InlineData(-2, "Free trial · 0 days remaining")]
    public void The_account_shows_the_trial_days_left(int daysRemaining, string expected)
    {
        var now = DateTimeOffset.UtcNow;
        var session = new FakeSessionManager
        {
            Current = new AuthSession("token", now.AddHours(1), new ApiUser("u-1", "jane.doe@example.com"),
                new TrialInfo(now.AddDays(-3), now.AddDays(daysRemaining), daysRemaining)),
        };

        var account = new AccountViewModel(session, "1.2.3");

        Assert.Equal(expected, account.SubscriptionType);
        // The display name is built from the email's local part, split at the dot with each word
        // capitalised.
        Assert.Equal("Jane Doe", account.DisplayName);
    }
}
