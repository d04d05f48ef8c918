using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Trials;

namespace Galvoto.Client.Auth;

public interface IAuthService
{
    Task<LoginData> LoginAsync(string email, string password, string machineId, string? machineName, TrialFingerprint? fingerprint, CancellationToken cancellationToken = default);

    Task<LoginData> EnrollTrialAsync(string email, string machineId, string? machineName, TrialFingerprint fingerprint, CancellationToken cancellationToken = default);

    Task<EmailLookupData> LookupEmailAsync(string email, CancellationToken cancellationToken = default);

    Task<EmailCodeData> RequestEmailCodeAsync(string email, CancellationToken cancellationToken = default);

    Task<LoginData> VerifyEmailCodeAsync(string email, string code, string machineId, string? machineName, TrialFingerprint? fingerprint, CancellationToken cancellationToken = default);

    Task<LoginData> ExchangeDesktopCodeAsync(string code, string codeVerifier, string machineId, string? machineName, TrialFingerprint? fingerprint, CancellationToken cancellationToken = default);

    Task<SignInProvidersData> GetSignInProvidersAsync(CancellationToken cancellationToken = default);

    Task<WebLinkData> CreateWebLinkAsync(string accessToken, CancellationToken cancellationToken = default);

    Task<RefreshData> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);

    Task LogoutAsync(string accessToken, string refreshToken, CancellationToken cancellationToken = default);
}

public interface IAuthSessionManager
{
    AuthSession? Current { get; }

    bool IsAuthenticated { get; }

    event EventHandler? AccountChanged;

    Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default);

    Task<AuthSession> LoginAsync(string email, string password, CancellationToken cancellationToken = default);

    Task<AuthSession> EnrollTrialAsync(string email, CancellationToken cancellationToken = default);

    Task<SignInMethod> LookupEmailAsync(string email, CancellationToken cancellationToken = default);

    Task<EmailCodeSent> RequestEmailCodeAsync(string email, CancellationToken cancellationToken = default);

    Task<AuthSession> SignInWithEmailCodeAsync(string email, string code, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetSignInProvidersAsync(CancellationToken cancellationToken = default);

    Task<string> CreateAccountPageLinkAsync(CancellationToken cancellationToken = default);

    Task<AuthSession> SignInWithBrowserAsync(string provider, string? emailHint, CancellationToken cancellationToken = default);

    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    Task<string?> RefreshAccessTokenAsync(CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);
}
