/*
 * Owns the desktop client's signed-in state. Every sign-in path (password, trial enrollment, email
 * code, browser handoff) follows the same steps: save the refresh token to TokenStorageService,
 * build an AuthSession with an absolute expiry, optionally mirror the access token into an
 * ISessionStore, then publish it through SetCurrent, which raises AccountChanged when the account
 * changes. GetAccessTokenAsync returns the cached access token until it is within three minutes of
 * expiry, then refreshes it using the stored refresh token. One SemaphoreSlim serializes every
 * session change and refresh, so two refreshes never run in parallel. A 401 from refresh wipes
 * stored and in-memory state; other failures propagate and leave state as it was.
 */
using System.Text.Json;
using Galvoto.Client.Api;
using Galvoto.Client.Auth.Browser;
using Galvoto.Client.Storage;
using Galvoto.Client.Trials;
using Galvoto.Revit.Host.Abstractions;

namespace Galvoto.Client.Auth;

/// <summary>
/// Keeps login, refresh-token persistence, and silent access-token refresh in one boundary.
/// </summary>
public sealed class AuthSessionManager : IAuthSessionManager
{
    /// <summary>
    /// A token with this much time or less remaining is refreshed instead of returned. For example,
    /// 5 minutes left returns the cached token, while 2 minutes left triggers a refresh.
    /// </summary>
    private static readonly System.TimeSpan RefreshWindow = System.TimeSpan.FromMinutes(3);

    private readonly IAuthService _authService;
    private readonly MachineIdService _machineIdService;
    private readonly TokenStorageService _tokenStorageService;
    private readonly IDeviceFingerprintService _deviceFingerprintService;
    private readonly System.TimeProvider _timeProvider;
    private readonly ISessionStore? _sessionStore;
    /// <summary>
    /// Binary lock around session changes and refresh. SemaphoreSlim is not reentrant, so code that
    /// already holds it must call RefreshWhileLockedAsync or ClearLocalSession directly, never a
    /// public member that acquires the lock again.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _sessionLock = new(1, 1);
    private readonly IBrowserSignIn _browserSignIn;
    /// <summary>
    /// Null means signed out. Every write goes through SetCurrent.
    /// </summary>
    private AuthSession? _current;

    /// <summary>
    /// Optional dependencies get concrete defaults: loopback browser sign-in, a fingerprint service
    /// reading Windows device signals, and the system clock. The session store has no default, so
    /// access-token mirroring is skipped when it is omitted.
    /// </summary>
    public AuthSessionManager(
        IAuthService authService,
        MachineIdService machineIdService,
        TokenStorageService tokenStorageService,
        IDeviceFingerprintService? deviceFingerprintService = null,
        ISessionStore? sessionStore = null,
        System.TimeProvider? timeProvider = null,
        IBrowserSignIn? browserSignIn = null)
    {
        _browserSignIn = browserSignIn ?? new LoopbackBrowserSignIn();
        _authService = authService ?? throw new System.ArgumentNullException(nameof(authService));
        _machineIdService = machineIdService ?? throw new System.ArgumentNullException(nameof(machineIdService));
        _tokenStorageService = tokenStorageService ?? throw new System.ArgumentNullException(nameof(tokenStorageService));
        _deviceFingerprintService = deviceFingerprintService
            ?? new DeviceFingerprintService(new WindowsDeviceSignalReader());
        _sessionStore = sessionStore;
        _timeProvider = timeProvider ?? System.TimeProvider.System;
    }

    /// <summary>
    /// Preserves the pre-fingerprint constructor shape used by existing tests and embedders.
    /// </summary>
    public AuthSessionManager(
        IAuthService authService,
        MachineIdService machineIdService,
        TokenStorageService tokenStorageService,
        System.TimeProvider timeProvider)
        : this(
            authService,
            machineIdService,
            tokenStorageService,
            null,
            null,
            timeProvider)
    {
    }

    /// <summary>
    /// Read without the lock. IsAuthenticated checks only that a session is present, not whether
    /// its token has expired.
    /// </summary>
    public AuthSession? Current => _current;

    public bool IsAuthenticated => _current is not null;

    public event System.EventHandler? AccountChanged;

    /// <summary>
    /// Rebuilds a session at startup from the persisted refresh token alone. An existing in-memory
    /// session returns true without any network call. The user is passed as null, so CreateSession
    /// tries to recover it from the access token's claims.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> TryRestoreAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_current is not null)
            {
                return true;
            }

            var refreshToken = _tokenStorageService.LoadRefreshToken();
            if (string.IsNullOrWhiteSpace(refreshToken))
            {
                return false;
            }

            // Only a 401 is swallowed. Network or server errors propagate with the stored refresh
            // token kept, so a later restore can try again.
            try
            {
                var refreshed = await _authService.RefreshAsync(refreshToken, cancellationToken)
                    .ConfigureAwait(false);
                SetCurrent(CreateSession(
                    refreshed.AccessToken,
                    refreshed.ExpiresIn,
                    user: null,
                    refreshed.Trial));
                return true;
            }
            // Token revocation/expiry is expected after reinstall or a long idle period. Quietly
            // fall back to the login screen instead of surfacing an error on every startup.
            catch (GalvotoApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                ClearLocalSession();
                return false;
            }
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// The machine ID is created on first use and reused afterwards. The fingerprint is best-effort
    /// and is sent as null if collecting it fails. The refresh token is saved before the session is
    /// published, so AccountChanged handlers already find it in storage.
    /// </summary>
    public async System.Threading.Tasks.Task<AuthSession> LoginAsync(
        string email,
        string password,
        System.Threading.CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var machineId = _machineIdService.GetOrCreate();
            var login = await _authService.LoginAsync(
                    email,
                    password,
                    machineId,
                    System.Environment.MachineName,
                    TryCreateFingerprint(),
                    cancellationToken)
                .ConfigureAwait(false);

            _tokenStorageService.SaveRefreshToken(login.RefreshToken);
            SetCurrent(CreateSession(login.AccessToken, login.ExpiresIn, login.User, login.Trial));
            return _current;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Unlike the other sign-in paths, this calls CreateFingerprint directly. A fingerprint failure
    /// therefore aborts enrollment instead of degrading to null, which matches the service's
    /// non-null requirement.
    /// </summary>
    public async System.Threading.Tasks.Task<AuthSession> EnrollTrialAsync(
        string email,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var machineId = _machineIdService.GetOrCreate();
            var fingerprint = _deviceFingerprintService.CreateFingerprint();
            var enrollment = await _authService.EnrollTrialAsync(
                    email.Trim(),
                    machineId,
                    System.Environment.MachineName,
                    fingerprint,
                    cancellationToken)
                .ConfigureAwait(false);

            _tokenStorageService.SaveRefreshToken(enrollment.RefreshToken);
            SetCurrent(CreateSession(
                enrollment.AccessToken,
                enrollment.ExpiresIn,
                enrollment.User,
                enrollment.Trial));
            return _current;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock, since session state is not touched. Any Next value other than "password"
    /// (case-insensitive), including null or an unknown value, selects the email-code path.
    /// </summary>
    public async System.Threading.Tasks.Task<SignInMethod> LookupEmailAsync(
        string email,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        var lookup = await _authService.LookupEmailAsync(email, cancellationToken)
            .ConfigureAwait(false);
        return string.Equals(lookup.Next, "password", System.StringComparison.OrdinalIgnoreCase)
            ? SignInMethod.Password
            : SignInMethod.EmailCode;
    }

    public async System.Threading.Tasks.Task<EmailCodeSent> RequestEmailCodeAsync(
        string email,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new System.ArgumentException("Email cannot be empty.", nameof(email));
        }

        var sent = await _authService.RequestEmailCodeAsync(email, cancellationToken)
            .ConfigureAwait(false);
        // Server values are clamped to be non-negative, and a missing resend delay defaults to 30
        // seconds. For example, ExpiresInSeconds -5 with ResendAfterSeconds null gives zero and 30
        // s. The already_sent status is compared case-sensitively.
        return new EmailCodeSent(
            System.TimeSpan.FromSeconds(System.Math.Max(0, sent.ExpiresInSeconds)),
            System.TimeSpan.FromSeconds(System.Math.Max(0, sent.ResendAfterSeconds ?? 30)),
            string.Equals(sent.Status, "already_sent", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Follows the same publish sequence as password login. Email and code are trimmed by the
    /// service, not here.
    /// </summary>
    public async System.Threading.Tasks.Task<AuthSession> SignInWithEmailCodeAsync(
        string email,
        string code,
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

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var machineId = _machineIdService.GetOrCreate();
            var fingerprint = TryCreateFingerprint();
            var login = await _authService.VerifyEmailCodeAsync(
                    email,
                    code,
                    machineId,
                    System.Environment.MachineName,
                    fingerprint,
                    cancellationToken)
                .ConfigureAwait(false);

            _tokenStorageService.SaveRefreshToken(login.RefreshToken);
            SetCurrent(CreateSession(login.AccessToken, login.ExpiresIn, login.User, login.Trial));
            return _current;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Read the deployment's enabled sign-in paths. Deliberately read ungated: the host must learn
    /// what the deployment supports BEFORE any account exists, so this is reachable while
    /// <see cref="IsAuthenticated"/> is false.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>>
        GetSignInProvidersAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // A null provider list becomes an empty one, so callers can enumerate it without a null
        // check.
        var data = await _authService.GetSignInProvidersAsync(cancellationToken).ConfigureAwait(false);
        return data.Providers ?? System.Array.Empty<string>();
    }

    /// <summary>
    /// Create a link to the account web page. Authorized, since the link signs the user in as
    /// this account.
    /// </summary>
    public async System.Threading.Tasks.Task<string> CreateAccountPageLinkAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Goes through the authorized wrapper, which gives one retry with a force-refreshed token
        // after a 401. It must not run while _sessionLock is held, because the wrapper acquires
        // it.
        var link = await this.ExecuteAuthorizedAsync(
            token => _authService.CreateWebLinkAsync(token, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        return link.Url;
    }

    /// <summary>
    /// Run the browser handoff end to end: launch the website for the chosen
    /// <paramref name="provider"/>, capture its one-time code, exchange it under the PKCE proof,
    /// persist the session. The returned session is indistinguishable from a password login.
    /// </summary>
    public async System.Threading.Tasks.Task<AuthSession> SignInWithBrowserAsync(
        string provider,
        string? emailHint,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The browser handoff runs before the lock is taken, so waiting on the user in the browser
        // does not block token reads or refreshes. Only the code exchange and the session swap are
        // serialized.
        var handoff = await _browserSignIn
            .RunAsync(provider, emailHint, cancellationToken)
            .ConfigureAwait(false);

        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var machineId = _machineIdService.GetOrCreate();
            var fingerprint = TryCreateFingerprint();
            var login = await _authService.ExchangeDesktopCodeAsync(
                    handoff.Code,
                    handoff.CodeVerifier,
                    machineId,
                    System.Environment.MachineName,
                    fingerprint,
                    cancellationToken)
                .ConfigureAwait(false);

            _tokenStorageService.SaveRefreshToken(login.RefreshToken);
            SetCurrent(CreateSession(login.AccessToken, login.ExpiresIn, login.User, login.Trial));
            return _current;
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Only TrialFingerprintException is mapped to null. Any other exception from the fingerprint
    /// service still propagates to the sign-in call.
    /// </summary>
    private TrialFingerprint? TryCreateFingerprint()
    {
        try
        {
            return _deviceFingerprintService.CreateFingerprint();
        }
        catch (TrialFingerprintException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when signed out. It also returns null when a refresh finds no stored refresh
    /// token or receives a 401, and in those cases the session has been cleared too.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> GetAccessTokenAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_current is null)
            {
                return null;
            }

            // Example: a token expiring at 10:05 and checked at 10:00 has 5 minutes left, above
            // the window, so it is returned as is. Checked at 10:03, only 2 minutes remain and a
            // refresh runs.
            if (_current.AccessTokenExpiresAt - _timeProvider.GetUtcNow() > RefreshWindow)
            {
                return _current.AccessToken;
            }

            return await RefreshWhileLockedAsync(_current, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// Refreshes unconditionally, ignoring the remaining lifetime. The authorized wrapper calls
    /// this after a 401 to replace a token the server already rejected.
    /// </summary>
    public async System.Threading.Tasks.Task<string?> RefreshAccessTokenAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        await _sessionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return _current is null
                ? null
                : await RefreshWhileLockedAsync(_current, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// The caller must hold _sessionLock. The refresh token is re-read from storage on every call.
    /// The user carries over from the previous session, and the previous trial is kept when the
    /// response has none.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> RefreshWhileLockedAsync(
        AuthSession session,
        System.Threading.CancellationToken cancellationToken)
    {
        var refreshToken = _tokenStorageService.LoadRefreshToken();
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            ClearLocalSession();
            return null;
        }

        try
        {
            var refreshed = await _authService.RefreshAsync(refreshToken, cancellationToken)
                .ConfigureAwait(false);
            SetCurrent(CreateSession(
                refreshed.AccessToken,
                refreshed.ExpiresIn,
                session.User,
                refreshed.Trial ?? session.Trial));
            return _current.AccessToken;
        }
        catch (GalvotoApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            ClearLocalSession();
            return null;
        }
    }

    /// <summary>
    /// Revocation runs first and outside the lock, because it obtains a token through
    /// GetAccessTokenAsync, which takes the lock itself.
    /// </summary>
    public async System.Threading.Tasks.Task LogoutAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // Server-side refresh-token revocation is intentionally best-effort: if the API is
            // unreachable we still forget the token on this machine so a stolen/abandoned laptop
            // is not signed in forever.
            await RevokeRefreshTokenAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // WaitAsync is called without the cancellation token, so a cancelled logout still
            // waits for the lock and clears local state.
            await _sessionLock.WaitAsync().ConfigureAwait(false);
            try
            {
                ClearLocalSession();
            }
            finally
            {
                _sessionLock.Release();
            }
        }
    }

    /// <summary>
    /// Sends nothing when no refresh token is stored. SessionEndedException means no usable access
    /// token could be obtained. Other exceptions reach LogoutAsync, whose finally block still
    /// clears local state.
    /// </summary>
    private async System.Threading.Tasks.Task RevokeRefreshTokenAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        var refreshToken = _tokenStorageService.LoadRefreshToken();
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return;
        }

        try
        {
            // Reuses the access-token plumbing for its single 401 retry.
            await this.RunAuthorizedAsync(
                accessToken => _authService.LogoutAsync(
                    accessToken, refreshToken, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }
        catch (SessionEndedException)
        {
            // Nothing to revoke. Fall through so the local session is still cleared.
        }
    }

    /// <summary>
    /// Turns the relative lifetime into an absolute expiry on the injected clock; for example, 900
    /// seconds issued at 10:00 expires at 10:15. An empty token or non-positive lifetime throws
    /// before anything is stored. It also mirrors the token into the session store, so building a
    /// session has a side effect even though publishing happens later in SetCurrent.
    /// </summary>
    private AuthSession CreateSession(
        string accessToken,
        int expiresInSeconds,
        ApiUser? user,
        Trials.TrialInfo? trial = null)
    {
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new System.InvalidOperationException(
                "CreateAuthSession: server returned an empty access token.");
        }

        if (expiresInSeconds <= 0)
        {
            throw new System.InvalidOperationException(
                "CreateAuthSession: server returned a non-positive token lifetime.");
        }

        var session = new AuthSession(
            accessToken,
            _timeProvider.GetUtcNow().AddSeconds(expiresInSeconds),
            user ?? TryReadUserFromAccessToken(accessToken),
            trial);
        PersistAccessToken(accessToken);
        return session;
    }

    /// <summary>
    /// A null or whitespace token removes the stored key instead of writing an empty value. Without
    /// a session store this does nothing.
    /// </summary>
    private void PersistAccessToken(string? accessToken)
    {
        if (_sessionStore is null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            _sessionStore.Set("accessToken", accessToken);
        }
        else
        {
            _sessionStore.Remove("accessToken");
        }
    }

    /// <summary>
    /// Decodes the JWT payload, the second dot-separated segment, only as a fallback source of
    /// identity. It returns null unless there is a non-empty string email claim. The user ID
    /// prefers userId, then sub, then the email itself. Any split, decode or parse error yields
    /// null instead of failing the sign-in.
    /// </summary>
    private static ApiUser? TryReadUserFromAccessToken(string accessToken)
    {
        try
        {
            var segments = accessToken.Split('.');
            if (segments.Length < 2)
            {
                return null;
            }

            var payload = Base64UrlDecode(segments[1]);
            using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(payload));
            var root = document.RootElement;
            if (!TryGetString(root, "email", out var email) || string.IsNullOrWhiteSpace(email))
            {
                return null;
            }

            var userId = TryGetString(root, "userId", out var userIdValue)
                ? userIdValue
                : TryGetString(root, "sub", out var subject)
                    ? subject
                    : email;

            return new ApiUser(userId, email);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only string-valued properties count. A number or null claim returns false with an empty
    /// value.
    /// </summary>
    private static bool TryGetString(JsonElement root, string propertyName, out string? value)
    {
        if (root.TryGetProperty(propertyName, out var property) && property.ValueKind == JsonValueKind.String)
        {
            value = property.GetString() ?? string.Empty;
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Maps the URL-safe alphabet back to standard Base64 and restores the stripped padding. Length
    /// 10 gets (4-2)%4 = 2 '=' characters, length 11 gets 1, and length 12 gets none.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        normalized = normalized.PadRight(normalized.Length + ((4 - (normalized.Length % 4)) % 4), '=');
        return System.Convert.FromBase64String(normalized);
    }

    /// <summary>
    /// Every caller holds _sessionLock, so AccountChanged handlers run inside it and must not wait
    /// on lock-taking members of this class. For example, a refresh that keeps the same userId
    /// publishes a new session without raising the event.
    /// </summary>
    private void SetCurrent(AuthSession? next)
    {
        var previous = _current;
        _current = next;
        // Equal UserId means the same account even if the session object is a fresh instance
        // (login→refresh), so this only fires on a genuine account change. A transition to or
        // from no session always counts as a change.
        if (previous?.User?.UserId != next?.User?.UserId
            || (previous is null) != (next is null))
        {
            AccountChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>
    /// The finally block ensures the in-memory session is dropped and the event raised even if
    /// clearing token storage or the session store throws.
    /// </summary>
    private void ClearLocalSession()
    {
        try
        {
            _tokenStorageService.Clear();
            PersistAccessToken(null);
        }
        finally
        {
            SetCurrent(null);
        }
    }
}
