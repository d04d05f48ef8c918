/*
 * Wraps the gateway's authentication endpoints as one typed call per operation. Each method checks
 * its required string arguments and throws ArgumentException for null, empty or whitespace values.
 * It then builds a request record and hands it to the injected API client with a fixed relative
 * path. The only state kept is the client, so calls are independent and can run in any order; the
 * caller decides the sequence, such as lookup before a code request or login before refresh.
 * Login, trial enrollment, email-code verification and the desktop exchange all return the same
 * LoginData shape.
 */
using Galvoto.Client.Api;

namespace Galvoto.Client.Auth;

/// <summary>
/// Token exchange service backed by the gateway auth endpoints.
/// </summary>
public sealed class AuthService : IAuthService
{
    /// <summary>
    /// Relative endpoint paths, each used by exactly one method below.
    /// </summary>
    private const string LoginPath = "api/v1/auth/login";
    private const string TrialEnrollPath = "api/v1/auth/trial/enroll";
    private const string RefreshPath = "api/v1/auth/refresh";
    private const string EmailLookupPath = "api/v1/auth/desktop/lookup";
    private const string EmailCodePath = "api/v1/auth/desktop/code";
    private const string EmailCodeVerifyPath = "api/v1/auth/desktop/code/verify";
    private const string DesktopExchangePath = "api/v1/auth/desktop/exchange";
    private const string ProvidersPath = "api/v1/auth/providers";
    private const string WebLinkPath = "api/v1/auth/desktop/web-link";
    private const string LogoutPath = "api/v1/auth/logout";

    private readonly IGalvotoApiClient _apiClient;

    public AuthService(IGalvotoApiClient apiClient)
    {
        // The client is the only dependency, so a null one fails here instead of on the first
        // request.
        _apiClient = apiClient ?? throw new System.ArgumentNullException(nameof(apiClient));
    }

    /// <summary>
    /// Email is trimmed before sending but the password is sent exactly as given, so leading or
    /// trailing spaces in a password stay significant. machineName and fingerprint may be null and
    /// are passed through unchanged.
    /// </summary>
    public System.Threading.Tasks.Task<LoginData> LoginAsync(
        string email,
        string password,
        string machineId,
        string? machineName,
        Trials.TrialFingerprint? fingerprint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            throw new System.ArgumentException("Password cannot be empty.", nameof(password));
        }

        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new System.ArgumentException("Machine ID cannot be empty.", nameof(machineId));
        }

        return _apiClient.PostAsync<LoginRequest, LoginData>(
            LoginPath,
            new LoginRequest(email.Trim(), password, machineId, machineName, fingerprint),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Unlike the other sign-in calls, this one requires a fingerprint. It goes through a null
    /// guard before any request is built.
    /// </summary>
    public System.Threading.Tasks.Task<LoginData> EnrollTrialAsync(
        string email,
        string machineId,
        string? machineName,
        Trials.TrialFingerprint fingerprint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new System.ArgumentException("Machine ID cannot be empty.", nameof(machineId));
        }

        Guard.ThrowIfNull(fingerprint, nameof(fingerprint));

        return _apiClient.PostAsync<TrialEnrollRequest, LoginData>(
            TrialEnrollPath,
            new TrialEnrollRequest(email.Trim(), machineId, machineName, fingerprint),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Lookup and code request send the same single-field body holding the trimmed email. The
    /// returned data decides which sign-in path the caller offers next.
    /// </summary>
    public System.Threading.Tasks.Task<EmailLookupData> LookupEmailAsync(
        string email,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        return _apiClient.PostAsync<EmailRequest, EmailLookupData>(
            EmailLookupPath,
            new EmailRequest(email.Trim()),
            cancellationToken: cancellationToken);
    }

    public System.Threading.Tasks.Task<EmailCodeData> RequestEmailCodeAsync(
        string email,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        return _apiClient.PostAsync<EmailRequest, EmailCodeData>(
            EmailCodePath,
            new EmailRequest(email.Trim()),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Both email and code are trimmed, so a code pasted with surrounding whitespace is sent clean.
    /// machineId is sent untrimmed.
    /// </summary>
    public System.Threading.Tasks.Task<LoginData> VerifyEmailCodeAsync(
        string email,
        string code,
        string machineId,
        string? machineName,
        Trials.TrialFingerprint? fingerprint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            throw new System.ArgumentException("Code cannot be empty.", nameof(code));
        }

        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new System.ArgumentException("Machine ID cannot be empty.", nameof(machineId));
        }

        return _apiClient.PostAsync<EmailCodeVerifyRequest, LoginData>(
            EmailCodeVerifyPath,
            new EmailCodeVerifyRequest(
                email.Trim(),
                code.Trim(),
                machineId,
                machineName,
                fingerprint),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The code and verifier are the PKCE pair captured by the browser handoff. Unlike the
    /// email-code path, they are forwarded without trimming.
    /// </summary>
    public System.Threading.Tasks.Task<LoginData> ExchangeDesktopCodeAsync(
        string code,
        string codeVerifier,
        string machineId,
        string? machineName,
        Trials.TrialFingerprint? fingerprint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new System.ArgumentException("Code cannot be empty.", nameof(code));
        }

        if (string.IsNullOrWhiteSpace(codeVerifier))
        {
            throw new System.ArgumentException(
                "Code verifier cannot be empty.",
                nameof(codeVerifier));
        }

        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new System.ArgumentException("Machine ID cannot be empty.", nameof(machineId));
        }

        return _apiClient.PostAsync<DesktopExchangeRequest, LoginData>(
            DesktopExchangePath,
            new DesktopExchangeRequest(code, codeVerifier, machineId, machineName, fingerprint),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// This is the only GET here, and it takes no request body and no access token, so it can run
    /// before any account exists.
    /// </summary>
    public System.Threading.Tasks.Task<SignInProvidersData> GetSignInProvidersAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        return _apiClient.GetAsync<SignInProvidersData>(
            ProvidersPath,
            null,
            cancellationToken);
    }

    public System.Threading.Tasks.Task<WebLinkData> CreateWebLinkAsync(
        string accessToken,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The token is required because the resulting link acts as the signed-in account. The body
        // is an empty object, so the token is the call's only input.
        Guard.ThrowIfNullOrWhiteSpace(accessToken, nameof(accessToken));

        return _apiClient.PostAsync<object, WebLinkData>(
            WebLinkPath,
            new object(),
            accessToken,
            cancellationToken);
    }

    /// <summary>
    /// The refresh token travels in the request body rather than as authorization, and it is sent
    /// untrimmed. Callers in the session manager treat a 401 from here as an ended session.
    /// </summary>
    public System.Threading.Tasks.Task<RefreshData> RefreshAsync(
        string refreshToken,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new System.ArgumentException("Refresh token cannot be empty.", nameof(refreshToken));
        }

        return _apiClient.PostAsync<RefreshRequest, RefreshData>(
            RefreshPath,
            new RefreshRequest(refreshToken),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Revokes the refresh token on the server. The refresh token travels in the body while the
    /// access token authorizes the call, so both must be present.
    /// </summary>
    public async System.Threading.Tasks.Task LogoutAsync(
        string accessToken,
        string refreshToken,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new System.ArgumentException(
                "Access token cannot be empty.",
                nameof(accessToken));
        }

        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new System.ArgumentException(
                "Refresh token cannot be empty.",
                nameof(refreshToken));
        }

        // The response is parsed as a JsonElement and discarded, so this method reports only
        // completion or an exception.
        await _apiClient.PostAsync<LogoutRequest, System.Text.Json.JsonElement>(
            LogoutPath,
            new LogoutRequest(refreshToken),
            accessToken,
            cancellationToken)
            .ConfigureAwait(false);
    }
}
