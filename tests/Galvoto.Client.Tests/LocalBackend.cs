/*
 * Runs a throwaway HTTP server for client tests. The constructor picks a free loopback port,
 * starts an HttpListener on it and launches a background loop. That loop parses each request body
 * as JSON, records the call in Calls, and then writes back whatever status and JSON the test's
 * handler returns. Ok, Error and Token build response bodies and unsigned JWT-shaped strings,
 * CreateClient points a GalvotoApiClient at the server, and TempStore hands out a fresh directory
 * with a store built on the one pre-warmed protector. Dispose closes the listener, which ends the
 * serve loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Galvoto.Client.Api;
using Galvoto.Client.Storage;

namespace Galvoto.Client.Tests;

/// <summary>
/// A backend answered inside the test: HttpListener on 127.0.0.1 at a free port. The handler maps
/// "METHOD path?query" to (status, JSON body); every request is recorded.
/// </summary>
internal sealed class LocalBackend : IDisposable
{
    /// <summary>
    /// Route is the HTTP method, a space, then the path with its query string, e.g. "GET /a?b=1".
    /// Body is a default JsonElement when the request had no body.
    /// </summary>
    public sealed record Call(string Route, string? Authorization, JsonElement Body);

    /// <summary>
    /// Mono creates the per-user DPAPI key on first use, and threads doing that at once end up with
    /// different keys. One round trip in the type initializer creates it before tests run in parallel.
    /// </summary>
    private static readonly DpapiDataProtector Protector = WarmUp(new DpapiDataProtector());

    private readonly HttpListener _listener = new();
    private readonly Func<Call, (int Status, string Json)> _handler;

    public LocalBackend(Func<Call, (int Status, string Json)> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so that
        // HttpListener can bind the same port number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        // HttpListener prefixes must end with a slash; AbsoluteUri of this base URI supplies it,
        // and the prefix then matches every path beneath it.
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        // The serve loop runs on a thread-pool task that is never awaited; it stops only when the
        // listener is closed.
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    public ConcurrentQueue<Call> Calls { get; } = new();

    /// <summary>
    /// With BaseAddress set, the client's relative routes resolve against this listener.
    /// </summary>
    public GalvotoApiClient CreateClient() => new(new HttpClient { BaseAddress = BaseUri }, onCorrelationSent: null);

    /// <summary>
    /// Produces {"success":true,"data":...}; Error below produces the failing shape
    /// {"success":false,"error":{"code":...,"message":...}}.
    /// </summary>
    public static string Ok(object data) => JsonSerializer.Serialize(new { success = true, data });

    public static string Error(string code, string message) => JsonSerializer.Serialize(new { success = false, error = new { code, message } });

    /// <summary>JWT-shaped token carrying the claims the client reads.</summary>
    public static string Token(string sub, string email, string tag)
    {
        // Base64url without padding, as JWT segments use: "+" becomes "-", "/" becomes "_", and
        // trailing "=" is dropped.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header declares alg none, and the third segment is the tag text as given rather than
        // a signature. For example, Token("u1", "e", "sig") yields two encoded parts followed by
        // ".sig".
        return Part("{\"alg\":\"none\"}") + "." + Part(JsonSerializer.Serialize(new { sub, email })) + "." + tag;
    }

    public static (string Directory, EncryptedFileStore Store) TempStore()
    {
        // A GUID in "N" format gives each call its own directory, so parallel tests do not share
        // files.
        var directory = Path.Combine(Path.GetTempPath(), "galvoto-client-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Every store gets the static Protector, whose key was created before any test ran.
        return (directory, new EncryptedFileStore(Protector));
    }

    private static DpapiDataProtector WarmUp(DpapiDataProtector protector)
    {
        // A one-byte round trip whose result is discarded; only the side effect of creating the
        // key matters.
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
                // GetContextAsync throws once Dispose has closed the listener, which is how this
                // loop normally ends.
                return;
            }

            string text;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }

            // Clone detaches the root element from its JsonDocument so the recorded body stays
            // readable after parsing.
            var body = text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
            var call = new Call(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery, context.Request.Headers["Authorization"], body);
            // The call is recorded before the handler runs, so it appears in Calls even if the
            // handler throws.
            Calls.Enqueue(call);
            var (status, json) = _handler(call);
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The length is set before writing so the response is sent with a fixed
            // Content-Length.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closing makes the pending GetContextAsync throw, which ends ServeAsync.
    /// </summary>
    public void Dispose() => _listener.Close();
}
