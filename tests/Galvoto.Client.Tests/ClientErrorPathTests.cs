/*
 * Tests how the session manager and the API client behave when calls fail, each against a
 * LocalBackend whose lambda picks the status and body for each route and which records every call.
 * One test follows a 401 on chat into one refresh and one retry with the new token. Another shows
 * a refused refresh token ends the stored session. A theory shows a failed envelope throws
 * GalvotoApiException carrying the server's code and message whatever the status. The last
 * disposes the backend before calling it, so the request cannot connect.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Chat;
using Galvoto.Client.Storage;
using Xunit;

namespace Galvoto.Client.Tests;

public sealed class ClientErrorPathTests
{
    [Fact]
    public async Task Unauthorized_RefreshesOnceAndRetries()
    {
        var first = LocalBackend.Token("u-1", "ana@example.test", "first");
        var second = LocalBackend.Token("u-1", "ana@example.test", "second");
        // Chat answers 200 only for the second token's Bearer header, so the first chat call, made
        // with the login token, gets 401 and only a retry after refresh can succeed.
        using var backend = new LocalBackend(call => call.Route switch
        {
            "POST /api/v1/auth/login" => (200, LocalBackend.Ok(new { accessToken = first, refreshToken = "r-1", expiresIn = 900 })),
            "POST /api/v1/auth/refresh" => (200, LocalBackend.Ok(new { accessToken = second, expiresIn = 900 })),
            "GET /api/v1/chat" when call.Authorization == "Bearer " + second => (200, LocalBackend.Ok(new { messages = new object[0] })),
            "GET /api/v1/chat" => (401, LocalBackend.Error("AUTH_TOKEN_INVALID", "Token expired.")),
            _ => (404, LocalBackend.Error("NOT_FOUND", call.Route))
        });
        var (directory, store) = LocalBackend.TempStore();
        var manager = ClientJobTests.Manager(backend, directory, store);
        var chat = new ChatService(backend.CreateClient());
        await manager.LoginAsync("ana@example.test", "pw");

        // ExecuteAuthorizedAsync passes the current access token to the delegate; the expected
        // route list below shows it refreshes once on 401 and calls the delegate again.
        var messages = await manager.ExecuteAuthorizedAsync(token => chat.GetMessagesAsync(token));

        Assert.Empty(messages);
        Assert.Equal(
            ["POST /api/v1/auth/login", "GET /api/v1/chat", "POST /api/v1/auth/refresh", "GET /api/v1/chat"],
            backend.Calls.Select(call => call.Route));
        // The third recorded call is the refresh, and its body must carry the refresh token from
        // the login reply.
        Assert.Equal("r-1", backend.Calls.ElementAt(2).Body.GetProperty("refreshToken").GetString());
    }

    [Fact]
    public async Task RefusedRefreshToken_EndsTheStoredSession()
    {
        // Every route answers 401 AUTH_REFRESH_INVALID, so the refresh that the restore sends is
        // refused.
        using var backend = new LocalBackend(_ => (401, LocalBackend.Error("AUTH_REFRESH_INVALID", "Refresh token is not valid.")));
        var (directory, store) = LocalBackend.TempStore();
        var tokens = new TokenStorageService(store, directory);
        tokens.SaveRefreshToken("r-old");

        Assert.False(await ClientJobTests.Manager(backend, directory, store).TryRestoreAsync());

        // The refused restore must also have removed the saved refresh token, not just returned
        // false.
        Assert.Null(tokens.LoadRefreshToken());
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.OK)]
    public async Task FailedEnvelope_ThrowsApiExceptionWithServerCode(HttpStatusCode status)
    {
        // The OK case checks that an error envelope throws even when the HTTP status is a success.
        using var backend = new LocalBackend(_ => ((int)status, LocalBackend.Error("AUTH_INVALID_CREDENTIALS", "Wrong email or password.")));
        var (directory, store) = LocalBackend.TempStore();
        var manager = ClientJobTests.Manager(backend, directory, store);

        var exception = await Assert.ThrowsAsync<GalvotoApiException>(() => manager.LoginAsync("ana@example.test", "bad"));

        Assert.Equal(status, exception.StatusCode);
        Assert.Equal("AUTH_INVALID_CREDENTIALS", exception.ErrorCode);
        Assert.Equal("Wrong email or password.", exception.Message);
        // A failed login must leave no session and no saved refresh token.
        Assert.False(manager.IsAuthenticated);
        Assert.Null(new TokenStorageService(store, directory).LoadRefreshToken());
    }

    [Fact]
    public async Task UnreachableService_ThrowsApiExceptionWithoutStatus()
    {
        var backend = new LocalBackend(_ => (200, "{}"));
        var client = new GalvotoApiClient(new HttpClient { BaseAddress = backend.BaseUri }, onCorrelationSent: null);
        // Disposed before the call, so the request cannot reach the backend and the exception
        // carries no status code.
        backend.Dispose();

        var exception = await Assert.ThrowsAsync<GalvotoApiException>(() => client.GetAsync<ChatInboxData>("api/v1/chat", "tok"));

        Assert.Null(exception.StatusCode);
    }
}
