/*
 * Runs an API call that needs an access token. It gets a token from the session manager and runs
 * the call; on a 401 it forces one refresh and runs the call exactly once more. A missing token,
 * before or after the retry, becomes SessionEndedException. In AuthSessionManager both token calls
 * acquire the session lock, so callers must not already hold it.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Galvoto.Client.Api;

namespace Galvoto.Client.Auth;

public static class AuthSessionManagerExtensions
{
    public static async Task<T> ExecuteAuthorizedAsync<T>(
        this IAuthSessionManager sessionManager,
        Func<string, Task<T>> action,
        global::System.Threading.CancellationToken cancellationToken = default)
    {
        Guard.ThrowIfNull(sessionManager, nameof(sessionManager));
        Guard.ThrowIfNull(action, nameof(action));

        var accessToken = await sessionManager.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new SessionEndedException();
        }

        try
        {
            // A second 401 from the retried call is not caught here and propagates to the caller.
            return await action(accessToken!).ConfigureAwait(false);
        }
        catch (GalvotoApiException exception) when (exception.StatusCode == HttpStatusCode.Unauthorized)
        {
            var refreshedAccessToken = await sessionManager
                .RefreshAccessTokenAsync(cancellationToken)
                .ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(refreshedAccessToken))
            {
                throw new SessionEndedException();
            }

            return await action(refreshedAccessToken!).ConfigureAwait(false);
        }
    }

    public static Task RunAuthorizedAsync(
        this IAuthSessionManager sessionManager,
        Func<string, Task> action,
        global::System.Threading.CancellationToken cancellationToken = default)
    {
        Guard.ThrowIfNull(action, nameof(action));

        // Wraps a result-less action so it returns a placeholder true, letting both methods share
        // the single retry path above.
        return sessionManager.ExecuteAuthorizedAsync(
            async accessToken =>
            {
                await action(accessToken).ConfigureAwait(false);
                return true;
            },
            cancellationToken);
    }
}
