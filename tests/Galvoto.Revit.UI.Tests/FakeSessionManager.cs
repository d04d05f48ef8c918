/*
 * Implements IAuthSessionManager in memory for the UI tests. Lookups and password and code
 * sign-ins are answered by settable delegates, and code requests are recorded. Current holds the
 * signed-in session that the token, restore and logout calls read or clear. Members the tests
 * don't drive throw NotSupportedException.
 */
using Galvoto.Client.Auth;

namespace Galvoto.Revit.UI.Tests;

/// <summary>The sign-in service as the windows see it, answering from the test's delegates.</summary>
internal sealed class FakeSessionManager : IAuthSessionManager
{
    public AuthSession? Current { get; set; }

    public bool IsAuthenticated => Current is not null;

    /// <summary>
    /// Subscriptions are ignored, so handlers are never kept and the event never fires.
    /// </summary>
    public event EventHandler? AccountChanged { add { } remove { } }

    /// <summary>
    /// Sends any email down the password path by default. Login and CodeSignIn throw until a test
    /// assigns them.
    /// </summary>
    public Func<string, SignInMethod> Lookup { get; set; } = _ => SignInMethod.Password;

    public Func<string, string, AuthSession> Login { get; set; } = (_, _) => throw new NotSupportedException();

    public Func<string, string, AuthSession> CodeSignIn { get; set; } = (_, _) => throw new NotSupportedException();

    public List<string> CodesRequestedFor { get; } = [];

    public Task<SignInMethod> LookupEmailAsync(string email, CancellationToken cancellationToken = default) =>
        Task.FromResult(Lookup(email));

    public Task<AuthSession> LoginAsync(string email, string password, CancellationToken cancellationToken = default) =>
        Task.FromResult(Login(email, password));

    public Task<EmailCodeSent> RequestEmailCodeAsync(string email, CancellationToken cancellationToken = default)
    {
        CodesRequestedFor.Add(email);
        // Every request gets the same fixed EmailCodeSent, never marked as already sent.
        return Task.FromResult(new EmailCodeSent(TimeSpan.FromMinutes(10), TimeSpan.Zero, AlreadySent: false));
    }

    /// <summary>
    /// Restore succeeds only when a test set Current beforehand.
    /// </summary>
    public Task<bool> TryRestoreAsync(CancellationToken cancellationToken = default) => Task.FromResult(IsAuthenticated);

    public Task<AuthSession> EnrollTrialAsync(string email, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    /// <summary>
    /// Stores the delegate's session in Current, so a successful code sign-in leaves the fake
    /// authenticated for later view models such as AccountViewModel.
    /// </summary>
    public Task<AuthSession> SignInWithEmailCodeAsync(string email, string code, CancellationToken cancellationToken = default) =>
        Task.FromResult(Current = CodeSignIn(email, code));

    public Task<IReadOnlyList<string>> GetSignInProvidersAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<string>>([]);

    public Task<string> CreateAccountPageLinkAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task<AuthSession> SignInWithBrowserAsync(string provider, string? emailHint, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    /// <summary>
    /// Both token calls return the current session's token, or null when signed out. Refresh never
    /// issues a new one.
    /// </summary>
    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current?.AccessToken);

    public Task<string?> RefreshAccessTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current?.AccessToken);

    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        Current = null;
        return Task.CompletedTask;
    }
}
