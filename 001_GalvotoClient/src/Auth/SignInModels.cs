using System;

namespace Galvoto.Client.Auth;

public enum SignInMethod
{
    Password,
    EmailCode
}

/// <summary>
/// Result of an email code request. AlreadySent is true when an earlier code is still valid.
/// </summary>
public sealed record EmailCodeSent(TimeSpan ExpiresIn, TimeSpan ResendAfter, bool AlreadySent);
