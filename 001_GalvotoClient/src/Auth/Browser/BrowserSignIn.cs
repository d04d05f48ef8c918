using System;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Client.Auth.Browser;

/// <summary>
/// One-time code handed back by the website, with the PKCE verifier that proves this client
/// started the sign-in.
/// </summary>
public sealed record BrowserSignInHandoff(string Code, string CodeVerifier);

public interface IBrowserSignIn
{
    Task<BrowserSignInHandoff> RunAsync(string provider, string? emailHint, CancellationToken cancellationToken = default);
}

/// <summary>
/// The browser sign-in did not finish. Message is the short reason, e.g. "timeout" or
/// "access_denied".
/// </summary>
public sealed class BrowserSignInException : Exception
{
    public BrowserSignInException(string reason, Exception? innerException = null)
        : base(reason, innerException)
    {
    }
}
