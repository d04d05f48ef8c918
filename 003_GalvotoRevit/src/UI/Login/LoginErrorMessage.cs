/*
 * Turns a sign-in or sign-up exception into one line of text for the login dialog. It checks the
 * exception's type first and then, for API errors, its error code. Fingerprint failures and
 * browser sign-in failures get fixed text before any API check. Any other non-API exception gets a
 * generic processing message. IsFieldError picks out the credential and code errors that the view
 * model shows under an input rather than in the banner.
 */
using System;
using Galvoto.Client.Api;
using Galvoto.Client.Auth.Browser;
using Galvoto.Client.Trials;

namespace Galvoto.Revit.UI.Login;

/// <summary>
/// Maps sign-in and sign-up exceptions to the friendly messages shown in the login UI.
/// </summary>
internal static class LoginErrorMessage
{
    /// <summary>
    /// The type checks run top to bottom and the first match wins, so each exception gets exactly
    /// one message.
    /// </summary>
    public static string FromException(Exception exception)
    {
        // Thrown by sign-up when the device fingerprint cannot be computed.
        if (exception is TrialFingerprintException)
        {
            return "Device identity could not be verified. Contact help@support.example for access.";
        }

        if (exception is BrowserSignInException browserFailed)
        {
            // The browser exception carries a short reason in Message. Only the two listed reasons
            // get their own text; any other reason falls to the default arm.
            return browserFailed.Message switch
            {
                "timeout" => "Sign-in in the browser took too long. Try again.",
                "access_denied" => "Sign-in was cancelled in the browser.",
                _ => "Sign-in in the browser did not finish. Try again, or continue with your email.",
            };
        }

        // Past this point every exception is an API error. Other exception types reach the user
        // only as this generic text, never with their own message.
        if (exception is not GalvotoApiException apiException)
        {
            return "Sign in failed because the plugin could not process the response. Try again.";
        }

        // Paired codes such as AUTH_INVALID_CREDENTIALS and INVALID_CREDENTIALS map to the same
        // text. CODE_INVALID and CODE_RESEND_TOO_SOON pass the server's own message through
        // unchanged. An unlisted code with no status code is treated as the service being
        // unreachable, while an unlisted code that has a status shows the exception's message.
        return apiException.ErrorCode switch
        {
            "AUTH_INVALID_CREDENTIALS" or "INVALID_CREDENTIALS" =>
                "The email or password is incorrect. Check both fields and try again.",
            "AUTH_ACCOUNT_DISABLED" or "ACCOUNT_DISABLED" =>
                "This account is unavailable. Contact help@support.example.",
            "AUTH_REFRESH_INVALID" or "AUTH_TOKEN_INVALID" =>
                "Your saved session is no longer valid. Sign in again.",
            "TRIAL_ALREADY_EXPIRED" or "TRIAL_ALREADY_USED" =>
                "This device has already used its 15-day free trial. Contact help@support.example to extend access.",
            "TRIAL_DEVICE_BLOCKED" =>
                "This device is blocked from trial access. Contact help@support.example.",
            "TRIAL_FINGERPRINT_WEAK" =>
                "Device identity could not be verified. Contact help@support.example for access.",
            "TRIAL_DEVICE_EMAIL_MISMATCH" =>
                "This device already has a free trial linked to another email. Sign in with that email or contact help@support.example.",
            "TRIAL_EMAIL_ALREADY_USED" =>
                "This email already has Galvoto access. Sign in or contact help@support.example.",
            "CODE_INVALID" => apiException.Message,
            "CODE_EXPIRED" => "That code has expired. Send a new code.",
            "CODE_RESEND_TOO_SOON" => apiException.Message,
            "CODE_RATE_LIMITED" => "Too many codes were sent to this email. Wait a few minutes, then try again.",
            "CODE_SEND_FAILED" => "We could not send the email just now. Try again in a minute.",
            "HANDOFF_INVALID" => "That sign-in expired before it reached Revit. Try again.",
            "TRIAL_UPDATE_REQUIRED" =>
                "This version of GalvoTo is out of date. Update it from downloads.example to start your trial.",
            _ when !apiException.StatusCode.HasValue =>
                "Galvoto could not reach the sign-in service. Check your internet connection and try again.",
            _ => apiException.Message,
        };
    }

    /// <summary>
    /// Codes that belong under the field they describe rather than in the banner.
    /// </summary>
    public static bool IsFieldError(Exception exception) =>
        exception is GalvotoApiException apiException &&
        apiException.ErrorCode is
            "AUTH_INVALID_CREDENTIALS" or "INVALID_CREDENTIALS" or "CODE_INVALID" or "CODE_EXPIRED";
}
