using System;

namespace Galvoto.Client.Auth;

/// <summary>
/// No signed-in session is left to authorize a call (never signed in, or the refresh was refused).
/// </summary>
public sealed class SessionEndedException : InvalidOperationException
{
    public SessionEndedException()
        : base("The Galvoto session has ended. Sign in again.")
    {
    }
}
