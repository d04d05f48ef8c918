/*
 * Exercises the client services one job at a time against LocalBackend, whose lambda picks the
 * status and body for each route and which records every call with its route, Authorization header
 * and JSON body. Each test builds its services over backend.CreateClient() and a temporary
 * encrypted store, drives one flow (sign-in, restore, licence check, safety switch, telemetry,
 * chat), then checks both the returned values and what was sent. The fingerprint test needs no
 * backend and recomputes the expected SHA-256 hashes itself with the Sha256 helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Auth;
using Galvoto.Client.Chat;
using Galvoto.Client.Licensing;
using Galvoto.Client.Safety;
using Galvoto.Client.Storage;
using Galvoto.Client.Telemetry;
using Galvoto.Client.Trials;
using Galvoto.Revit.Host.Abstractions;
using Xunit;

namespace Galvoto.Client.Tests;

public sealed class ClientJobTests
{
    /// <summary>
    /// Returns the given signals unchanged and in the order passed, so a test controls exactly what
    /// the fingerprint sees.
    /// </summary>
    internal sealed class FixedSignals(params DeviceIdentitySignal[] signals) : IDeviceSignalReader
    {
        public IReadOnlyList<DeviceIdentitySignal> ReadSignals() => signals;
    }

    /// <summary>
    /// Get gives null for a key never set, Set overwrites an existing key, and Remove of a missing
    /// key does nothing.
    /// </summary>
    internal sealed class MemorySessionStore : ISessionStore
    {
        private readonly Dictionary<string, string> _values = new();
        public string? Get(string key) => _values.TryGetValue(key, out var value) ? value : null;
        public void Set(string key, string value) => _values[key] = value;
        public void Remove(string key) => _values.Remove(key);
    }

    /// <summary>
    /// Machine id and refresh token share the given store and directory, so a test can later open
    /// its own MachineIdService or TokenStorageService over them and read the same values. The two
    /// fixed signals give the fingerprint a signal count of 2. sessionStore is passed only by tests
    /// that read the stored access token.
    /// </summary>
    internal static AuthSessionManager Manager(LocalBackend backend, string directory, EncryptedFileStore store, ISessionStore? sessionStore = null)
        => new(
            new AuthService(backend.CreateClient()),
            new MachineIdService(store, directory),
            new TokenStorageService(store, directory),
            new DeviceFingerprintService(new FixedSignals(new("windowsMachineGuid", "4c4c4544-0042"), new("baseboardSerial", "BX-77A"))),
            sessionStore);

    [Fact]
    public async Task PasswordSignIn_KeepsSessionAndRefreshToken()
    {
        var access = LocalBackend.Token("u-1", "ana@example.test", "a1");
        // Only the login route answers; anything else gets 404, and the Single() below proves
        // sign-in made exactly one request.
        using var backend = new LocalBackend(call => call.Route == "POST /api/v1/auth/login"
            ? (200, LocalBackend.Ok(new { accessToken = access, refreshToken = "r-1", expiresIn = 900, user = new { userId = "u-1", email = "ana@example.test" } }))
            : (404, LocalBackend.Error("NOT_FOUND", call.Route)));
        var (directory, store) = LocalBackend.TempStore();
        var sessionStore = new MemorySessionStore();
        var manager = Manager(backend, directory, store, sessionStore);

        // The email is padded with spaces and the password has a leading space: the checks below
        // expect the email trimmed and the password sent exactly as typed.
        var session = await manager.LoginAsync(" ana@example.test ", " pw 1");

        Assert.Equal("ana@example.test", session.User!.Email);
        Assert.True(manager.IsAuthenticated);
        // The access token is kept in the session store under the key accessToken, while the
        // refresh token is read back through a fresh TokenStorageService over the same files.
        Assert.Equal(access, sessionStore.Get("accessToken"));
        Assert.Equal("r-1", new TokenStorageService(store, directory).LoadRefreshToken());
        var body = backend.Calls.Single().Body;
        Assert.Equal("ana@example.test", body.GetProperty("email").GetString());
        Assert.Equal(" pw 1", body.GetProperty("password").GetString());
        // A second MachineIdService over the same store returns the id the login sent, so the id
        // is created once and then reused.
        Assert.Equal(new MachineIdService(store, directory).GetOrCreate(), body.GetProperty("machineId").GetString());
        Assert.Equal(2, body.GetProperty("fingerprint").GetProperty("signalCount").GetInt32());
    }

    [Fact]
    public async Task StoredRefreshToken_RestoresSessionWithUserFromTokenClaims()
    {
        var access = LocalBackend.Token("u-7", "bo@example.test", "a2");
        // Refresh succeeds only for r-7, and its reply has no user object, so the user checked
        // below must come from the claims LocalBackend.Token put into the access token.
        using var backend = new LocalBackend(call =>
            call.Route == "POST /api/v1/auth/refresh" && call.Body.GetProperty("refreshToken").GetString() == "r-7"
                ? (200, LocalBackend.Ok(new { accessToken = access, expiresIn = 600 }))
                : (401, LocalBackend.Error("AUTH_REFRESH_INVALID", "Refresh token is not valid.")));
        var (directory, store) = LocalBackend.TempStore();
        // Saved before the manager exists, as an earlier session would have left it.
        new TokenStorageService(store, directory).SaveRefreshToken("r-7");
        var manager = Manager(backend, directory, store);

        Assert.True(await manager.TryRestoreAsync());

        Assert.Equal("bo@example.test", manager.Current!.User!.Email);
        Assert.Equal("u-7", manager.Current.User.UserId);
        Assert.Equal(access, await manager.GetAccessTokenAsync());
    }

    [Theory]
    [InlineData("revoked", "beta", "has been revoked")]
    [InlineData("expired", "trial", "15-day Galvoto trial has ended")]
    [InlineData("expired", "beta", "beta license has expired")]
    [InlineData("inactive", "trial", "registered to another device")]
    [InlineData("inactive", "beta", "could not activate")]
    public async Task RefusedLicence_BlocksWithItsMessage(string status, string type, string expected)
    {
        // Validate always reports the licence as not valid with the given status and type;
        // activate answers with status suspended.
        using var backend = new LocalBackend(call => call.Route switch
        {
            var route when route.StartsWith("GET /api/v1/licenses/validate?machineId=", StringComparison.Ordinal) =>
                (200, LocalBackend.Ok(new { valid = false, reason = "not_active", license = new { status, machineId = "m-1", licenseType = type } })),
            "POST /api/v1/licenses/activate" =>
                (200, LocalBackend.Ok(new { id = "l-1", userId = "u-1", status = "suspended", licenseType = type, machineId = "m-1", machineName = "BOX-1", activatedAt = DateTimeOffset.UtcNow, lastValidatedAt = DateTimeOffset.UtcNow })),
            _ => (404, LocalBackend.Error("NOT_FOUND", call.Route))
        });
        var (directory, store) = LocalBackend.TempStore();
        var machineId = new MachineIdService(store, directory);
        var manager = new LicenseManager(new LicenseService(backend.CreateClient(), machineId));

        // For inactive with beta, validate refuses, the manager tries one activation with machine
        // name BOX-1, the reply is suspended, and the result is blocked with a could-not-activate
        // message. For inactive with trial, and for revoked or expired, no activation call is
        // made.
        var result = await manager.EnsureCurrentMachineLicensedAsync("tok-1", "BOX-1");

        Assert.False(result.Allowed);
        Assert.Contains(expected, result.Message);
        // The first call is validate, with the id from MachineIdService in the query string.
        Assert.Equal("GET /api/v1/licenses/validate?machineId=" + machineId.GetOrCreate(), backend.Calls.First().Route);
        var activation = backend.Calls.Where(call => call.Route == "POST /api/v1/licenses/activate").ToList();
        Assert.Equal(expected == "could not activate" ? 1 : 0, activation.Count);
        Assert.All(activation, call => Assert.Equal("BOX-1", call.Body.GetProperty("machineName").GetString()));
        // Every call, validate and activate alike, carries the passed token as a Bearer header.
        Assert.All(backend.Calls, call => Assert.Equal("Bearer tok-1", call.Authorization));
    }

    [Theory]
    [InlineData("AutoTag", false, "Tagging is paused")]
    [InlineData("Account", true, "")]
    [InlineData("Align", true, "")]
    public async Task SafetySwitch_DecidesFromServerAndKeepsDecisionWhenOffline(string feature, bool allowed, string title)
    {
        var (directory, _) = LocalBackend.TempStore();
        SafetyDecision online;
        // The status route answers only when no Authorization header is sent, so the check runs
        // without a token. AutoTag is disabled with a title, Account is disabled without one, and
        // Align is not listed.
        using (var backend = new LocalBackend(call => call.Route == "GET /api/v1/safety/status" && call.Authorization is null
            ? (200, LocalBackend.Ok(new
            {
                pluginEnabled = true,
                features = new Dictionary<string, object>
                {
                    ["AutoTag"] = new { enabled = false, title = "Tagging is paused" },
                    ["Account"] = new { enabled = false }
                }
            }))
            : (404, LocalBackend.Error("NOT_FOUND", call.Route))))
        {
            online = await new SafetySwitchService(backend.CreateClient(), new SafetyStatusCacheStore(directory)).CheckAsync(feature);
        }

        // The second service shares only the cache directory with the first, and every route
        // answers 503, so the equal decision it must return comes from the status the online check
        // cached there.
        using var offline = new LocalBackend(_ => (503, LocalBackend.Error("DOWN", "down")));
        var cached = await new SafetySwitchService(offline.CreateClient(), new SafetyStatusCacheStore(directory)).CheckAsync(feature);

        // AutoTag is blocked with its title; Account is expected allowed despite enabled false in
        // the reply, and Align, absent from the list, is allowed; both have an empty title.
        Assert.Equal(allowed, online.Allowed);
        Assert.Equal(title, online.Title);
        Assert.Equal(online, cached);
    }

    [Fact]
    public async Task TelemetryEventAndBugReport_AreSentWithBearerToken()
    {
        var eventId = Guid.NewGuid();
        // The telemetry route replies with an array holding one id, which RecordEventAsync is
        // expected to return as the event's id.
        using var backend = new LocalBackend(call => call.Route switch
        {
            "POST /api/v1/telemetry" => (200, LocalBackend.Ok(new[] { new { id = eventId } })),
            "POST /api/v1/telemetry/bug-reports" => (200, LocalBackend.Ok(new { id = "br-1" })),
            _ => (404, LocalBackend.Error("NOT_FOUND", call.Route))
        });
        var service = new TelemetryService(backend.CreateClient());
        var sessionId = Guid.NewGuid();

        // The event type is padded with spaces; the body check below expects it trimmed.
        var recorded = await service.RecordEventAsync("tok-9", sessionId, " auto_tag_completed ",
            new Dictionary<string, object?> { ["placed"] = 12 }, new Dictionary<string, object?> { ["revitVersion"] = "2024" });
        var report = await service.SubmitBugReportAsync("tok-9",
            new BugReportRequest(sessionId, DateTimeOffset.UtcNow, "1.0.0", "1.4.0", "2024", "Linux", "trail tail", "host tail", "It froze"));

        Assert.Equal(eventId, recorded);
        Assert.Equal("br-1", report.Id);
        // Calls are in send order: index 0 is the event, index 1 the bug report.
        var calls = backend.Calls.ToArray();
        Assert.All(calls, call => Assert.Equal("Bearer tok-9", call.Authorization));
        Assert.Equal("auto_tag_completed", calls[0].Body.GetProperty("type").GetString());
        Assert.Equal(sessionId, calls[0].Body.GetProperty("sessionId").GetGuid());
        Assert.Equal(12, calls[0].Body.GetProperty("data").GetProperty("placed").GetInt32());
        Assert.Equal("2024", calls[0].Body.GetProperty("metadata").GetProperty("revitVersion").GetString());
        Assert.Equal("trail tail", calls[1].Body.GetProperty("trailLogTail").GetString());
        Assert.Equal("It froze", calls[1].Body.GetProperty("note").GetString());
    }

    [Fact]
    public async Task ChatMessage_IsSentAndInboxReadBack()
    {
        var stored = new List<object>();
        // A posted message is stored with sender user and echoed back, and the inbox returns every
        // message stored so far.
        using var backend = new LocalBackend(call =>
        {
            if (call.Route == "POST /api/v1/chat/ana/messages")
            {
                var message = new { id = Guid.NewGuid(), founder = "ana", sender = "user", body = call.Body.GetProperty("body").GetString(), createdAt = DateTimeOffset.UtcNow, readAt = (DateTimeOffset?)null, clientId = call.Body.GetProperty("clientId").GetString() };
                stored.Add(message);
                return (200, LocalBackend.Ok(message));
            }

            return call.Route == "GET /api/v1/chat"
                ? (200, LocalBackend.Ok(new { messages = stored }))
                : (404, LocalBackend.Error("NOT_FOUND", call.Route));
        });
        var chat = new ChatService(backend.CreateClient());

        var sent = await chat.SendAsync("tok-3", "ana", "Tags overlap on level 2", "c-1");
        var inbox = await chat.GetMessagesAsync("tok-3");

        // The inbox holds just the sent message; sender user maps to IsFromFounder false, and the
        // clientId comes back as sent.
        var read = Assert.Single(inbox);
        Assert.Equal(sent.Id, read.Id);
        Assert.Equal("Tags overlap on level 2", read.Body);
        Assert.Equal("c-1", read.ClientId);
        Assert.False(read.IsFromFounder);
        Assert.All(backend.Calls, call => Assert.Equal("Bearer tok-3", call.Authorization));
    }

    [Fact]
    public void TrialFingerprint_HashesUsableSignalsInNameOrder()
    {
        DeviceIdentitySignal[] signals =
        [
            new("windowsMachineGuid", " 4c4c4544-0042 "),
            new("biosSerial", "To Be Filled By O.E.M."),
            new("baseboardSerial", "bx-77a"),
            new("processorId", "0")
        ];

        // Of the four signals, the test expects only baseboardSerial and windowsMachineGuid kept;
        // each kept value is trimmed and upper-cased, so bx-77a becomes BX-77A.
        var fingerprint = new DeviceFingerprintService(new FixedSignals(signals)).CreateFingerprint();
        var reversed = new DeviceFingerprintService(new FixedSignals(Enumerable.Reverse(signals).ToArray())).CreateFingerprint();

        // Each signal hash is SHA-256 of galvoto-trial-v1|name|value; the fingerprint hash is
        // SHA-256 of that prefix followed by name:hash pairs in name order, all joined by |.
        // Sorting by name is why the reversed input gives the same hash.
        var baseboard = Sha256("galvoto-trial-v1|baseboardSerial|BX-77A");
        var machine = Sha256("galvoto-trial-v1|windowsMachineGuid|4C4C4544-0042");
        Assert.Equal(["baseboardSerial", "windowsMachineGuid"], fingerprint.Signals.Select(signal => signal.Name));
        Assert.Equal([baseboard, machine], fingerprint.Signals.Select(signal => signal.Hash));
        Assert.Equal(Sha256($"galvoto-trial-v1|baseboardSerial:{baseboard}|windowsMachineGuid:{machine}"), fingerprint.FingerprintHash);
        Assert.Equal(fingerprint.FingerprintHash, reversed.FingerprintHash);
        // Skip(1) drops windowsMachineGuid and leaves one usable signal, and creating the
        // fingerprint must then throw.
        Assert.Throws<TrialFingerprintException>(() => new DeviceFingerprintService(new FixedSignals(signals.Skip(1).ToArray())).CreateFingerprint());
    }

    /// <summary>
    /// Lower-case hex of the SHA-256 of the UTF-8 bytes, the form the signal and fingerprint hashes
    /// are compared in.
    /// </summary>
    private static string Sha256(string value)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("x2")));
    }
}
