using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Galvoto.Client.Storage;
using Galvoto.Revit.Host;

// The pack publishes its provider, presenter and ribbon through process-wide statics, so its tests run one at a time,
// in class-name order (PackCoreTests unloads the pack, which the debug menu does not come back from).
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Xunit.TestCollectionOrderer("Galvoto.Revit.Tests.ByNameCollectionOrderer", "Galvoto.Revit.Tests")]

namespace Galvoto.Revit.Tests;

/// <summary>
/// The backend for a pack under test: HttpListener on 127.0.0.1 at a free port, answering
/// "METHOD path" from <see cref="Routes"/> (404 otherwise), and the host services pointing at it.
/// </summary>
internal sealed class PackTestBackend : IDisposable
{
    /// <summary>Mono creates its DPAPI user key on first use; one round trip here, before tests run.</summary>
    private static readonly DpapiDataProtector Protector = WarmUp(new DpapiDataProtector());

    private readonly HttpListener _listener = new();

    static PackTestBackend()
    {
    }

    public PackTestBackend()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
        AppDataDirectory = Path.Combine(Path.GetTempPath(), "galvoto-revit-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(AppDataDirectory);
        Routes["POST /api/v1/auth/login"] = (200, Ok(LoginData("r-1")));
        Routes["POST /api/v1/auth/refresh"] = (200, Ok(new { accessToken = Token("a-2"), expiresIn = 3600, trial = (object?)null }));
    }

    public Uri BaseUri { get; }

    public string AppDataDirectory { get; }

    public ConcurrentDictionary<string, (int Status, string Json)> Routes { get; } = new();

    public ConcurrentQueue<string> Calls { get; } = new();

    /// <summary>A fresh host (new session store) over the same app data, as after a Revit restart.</summary>
    public GalvotoHostServices NewHost() => new(new SessionStore(), BaseUri.AbsoluteUri, AppDataDirectory, "2024");

    public static string Ok(object data) => JsonSerializer.Serialize(new { success = true, data });

    public static string Error(string code, string message) => JsonSerializer.Serialize(new { success = false, error = new { code, message } });

    public static object LoginData(string refreshToken) => new
    {
        accessToken = Token("a-1"),
        refreshToken,
        expiresIn = 3600,
        user = new { userId = "u-1", email = "ana.lima@example.test" },
    };

    private static string Token(string tag)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Part("{\"alg\":\"none\"}") + "." + Part("{\"sub\":\"u-1\",\"email\":\"ana.lima@example.test\"}") + "." + tag;
    }

    private static DpapiDataProtector WarmUp(DpapiDataProtector protector)
    {
        protector.Unprotect(protector.Protect([1]));
        return protector;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }

            var route = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
            Calls.Enqueue(route);
            var (status, json) = Routes.TryGetValue(route, out var answer) ? answer : (404, Error("NOT_FOUND", route));
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        try { Directory.Delete(AppDataDirectory, recursive: true); } catch (IOException) { }
    }
}

public sealed class ByNameCollectionOrderer : Xunit.ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> testCollections) =>
        testCollections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);
}
