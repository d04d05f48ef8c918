/*
 * A loopback-only HTTP/1.1 server for a browser playground. It serves static assets, the scene as
 * gzipped JSON, optional raw view-line bytes, a server-sent event stream, and commit and cancel
 * POSTs. An accept loop hands each connection to ServeAsync, which reads one request under a
 * 10-second deadline. Dispatch then checks the Host and Origin headers and the session token
 * before routing the request. State shared under _gate tracks the one active event stream, whether
 * a commit or cancel has been taken, and whether the server is closed. Every response closes its
 * connection, and Dispose ends the active stream, stops the listener and waits briefly for
 * handlers.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Galvoto.Compute.Emz;

public sealed class EmzLocalServer : IDisposable
{
    /// <summary>
    /// The header cap covers the request line, the headers and the blank line. The body cap applies
    /// to the Content-Length value.
    /// </summary>
    private const int MaxHeaderBytes = 16 * 1024;
    private const int MaxBodyBytes = 16 * 1024 * 1024;
    private readonly EmzScenePayload _scene;
    private readonly Func<string, EmzStaticAsset?> _assets;
    private readonly Func<EmzCommitPlan, Task<EmzCommitResponse>> _commit;
    private readonly Action _cancel;
    /// <summary>
    /// The scene is serialized and compressed once, on the first /api/scene request, and the bytes
    /// are reused for later requests.
    /// </summary>
    private readonly Lazy<byte[]> _gzipScene;
    private readonly byte[]? _viewLines;
    /// <summary>
    /// Port 0 lets the OS pick a free port on loopback. The chosen port is read back into BaseUri.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly object _gate = new();
    /// <summary>
    /// Maps each open connection to its handler task, so Dispose can wait for it or force it
    /// closed. The count also serves as the 64-connection cap.
    /// </summary>
    private readonly Dictionary<TcpClient, Task> _clients = [];
    private readonly Task _accept;
    /// <summary>
    /// _active is the only event stream that may commit. _submitted is set once a commit or cancel
    /// is accepted and blocks further ones until ReopenForCommit clears it.
    /// </summary>
    private EventStream? _active;
    private bool _submitted;
    private bool _closed;

    public EmzLocalServer(EmzScenePayload scene, Func<string, EmzStaticAsset?> assets,
        Func<EmzCommitPlan, Task<EmzCommitResponse>> commit, Action cancel, byte[]? viewLines = null)
    {
        // The length is computed in long so the product cannot overflow int; for example, 1000
        // segments of stride 24 need exactly 24000 bytes. The check is skipped when either the
        // view lines or the view drawing is null.
        if (viewLines is not null && scene.ViewDrawing is { } viewDrawing &&
            viewLines.Length != (long)viewDrawing.SegmentCount * viewDrawing.SegmentStride)
            throw new ArgumentException("View lines do not match the scene's view drawing.", nameof(viewLines));
        _scene = scene;
        _viewLines = viewLines;
        _assets = assets;
        _commit = commit;
        _cancel = cancel;
        _gzipScene = new(() => Gzip(EmzJson.Serialize(scene, false)));
        _listener.Start();
        BaseUri = new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        _accept = AcceptAsync();
    }

    public Uri BaseUri { get; }
    public Uri PlaygroundUri => new(BaseUri, "?session=" + Uri.EscapeDataString(_scene.SessionId));
    public bool IsConnected { get { lock (_gate) return !_closed && _active is not null; } }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Once the listener is stopped, the resulting exception ends the loop. A
            // SocketException while the server is still open is not caught and ends the accept
            // task with that error.
            try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) when (IsClosed()) { break; }
            lock (_gate)
            {
                // Both checks run under the lock, so the snapshot Dispose takes includes every
                // started handler. Beyond 64 connections, new clients are dropped without a
                // response.
                if (_closed) { client.Dispose(); break; }
                if (_clients.Count >= 64) { client.Dispose(); continue; }
                // The handler's finally block removes its entry under the same lock, so that
                // removal cannot run before this Add.
                var task = Task.Run(() => ServeAsync(client));
                _clients.Add(client, task);
            }
        }
    }

    private bool IsClosed() { lock (_gate) return _closed; }

    private async Task ServeAsync(TcpClient client)
    {
        try
        {
            using var stream = client.GetStream();
            // The deadline covers only reading the request. On timeout the client is disposed, and
            // the failed read is swallowed below. Leaving the using block unregisters it, so event
            // streams and commits are not cut off.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            Request request;
            using (deadline.Token.Register(client.Dispose))
            {
                try { request = await ReadRequest(stream).ConfigureAwait(false); }
                catch (InvalidDataException) { await Reply(stream, 400).ConfigureAwait(false); return; }
            }
            await Dispatch(stream, request).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception error) { Trace.TraceError("EMZ request failed: {0}", error); }
        finally { client.Dispose(); lock (_gate) _clients.Remove(client); }
    }

    private async Task Dispatch(NetworkStream stream, Request request)
    {
        var (method, path, query, headers, body) = request;
        if (!headers.TryGetValue("Host", out var host) || host != BaseUri.Authority ||
            headers.TryGetValue("Origin", out var origin) && origin != BaseUri.GetLeftPart(UriPartial.Authority))
        { await Reply(stream, 403).ConfigureAwait(false); return; }
        if (method == "GET" && (path == "/" || path.StartsWith("/assets/", StringComparison.Ordinal) || path.StartsWith("/fonts/", StringComparison.Ordinal)))
        {
            // "/" maps to index.html; other paths lose the leading slash, so "/assets/app.js" is
            // looked up as "assets/app.js". The asset supplies its own status code.
            var asset = _assets(path == "/" ? "index.html" : path[1..]);
            if (asset is null) await Reply(stream, 404).ConfigureAwait(false);
            else await Reply(stream, asset.StatusCode, asset.Content, Mime(path)).ConfigureAwait(false);
            return;
        }
        if (method == "GET" && (path == "/api/scene" || path == "/api/view-lines" || path == "/api/events"))
        {
            // The GET endpoints take the session from the query string, while the POST endpoints
            // take it from a header.
            if (!query.TryGetValue("session", out var token) || !ValidSession(token))
            { await Reply(stream, 401).ConfigureAwait(false); return; }
            if (path == "/api/scene")
            { await Reply(stream, 200, _gzipScene.Value, "application/json", "Content-Encoding: gzip\r\n").ConfigureAwait(false); return; }
            if (path == "/api/view-lines")
            { await Reply(stream, _viewLines is null ? 404 : 200, _viewLines, "application/octet-stream").ConfigureAwait(false); return; }
            if (!query.TryGetValue("conn", out var conn) || string.IsNullOrWhiteSpace(conn) || conn.Length > 128)
            { await Reply(stream, 400).ConfigureAwait(false); return; }
            await Events(stream, conn).ConfigureAwait(false);
            return;
        }
        if (method == "POST" && (path == "/api/commit" || path == "/api/cancel"))
        {
            if (!headers.TryGetValue("X-Emz-Session", out var token) || !ValidSession(token)) { await Reply(stream, 401).ConfigureAwait(false); return; }
            // conn may stay null here; cancel does not need it, and the commit path rejects null.
            headers.TryGetValue("X-Emz-Conn", out var conn);
            if (path == "/api/cancel")
            {
                // Cancel needs no active tab but is accepted only once per submission window and
                // never after close.
                if (!TrySubmit()) { await Reply(stream, 409).ConfigureAwait(false); return; }
                _cancel();
                await Reply(stream, 200).ConfigureAwait(false);
                return;
            }
            // This early check returns a clear error before parsing. It is repeated atomically in
            // TrySubmit, since another tab may connect in between.
            if (!IsActive(conn)) { await Json(stream, 409, Error("This playground tab is no longer active.")).ConfigureAwait(false); return; }
            EmzCommitPlan? plan;
            try { plan = EmzJson.Deserialize<EmzCommitPlan>(body); }
            catch (JsonException) { await Json(stream, 400, Error("Invalid EMZ commit JSON.")).ConfigureAwait(false); return; }
            var error = EmzCommitPlanConverter.Validate(_scene, plan);
            if (error is not null) { await Json(stream, 400, Error(error)).ConfigureAwait(false); return; }
            if (conn is null || !TrySubmit(conn)) { await Json(stream, 409, Error("This playground tab is no longer active or the session is ending.")).ConfigureAwait(false); return; }
            EmzCommitResponse response;
            // A failing commit still gets a 200 with a failure body. _submitted stays set, so
            // another commit needs ReopenForCommit.
            try { response = await _commit(plan!).ConfigureAwait(false); }
            catch (Exception exception) { Trace.TraceError("EMZ commit failed: {0}", exception); response = Error("Revit could not apply the EMZ tags."); }
            await Json(stream, 200, response).ConfigureAwait(false);
            return;
        }
        await Reply(stream, 404).ConfigureAwait(false);
    }

    private bool ValidSession(string? token) => string.Equals(token, _scene.SessionId, StringComparison.Ordinal);
    private bool IsActive(string? conn) { lock (_gate) return conn is not null && _active?.Id == conn; }
    /// <summary>
    /// Fails when closed, already submitted, or when a conn is given that is not the active stream.
    /// Success sets _submitted.
    /// </summary>
    private bool TrySubmit(string? conn = null) { lock (_gate) { if (_closed || _submitted || (conn is not null && _active?.Id != conn)) return false; _submitted = true; return true; } }
    /// <summary>
    /// Clears the flag so another commit or cancel can be taken; this has no effect after Dispose.
    /// </summary>
    public void ReopenForCommit() { lock (_gate) if (!_closed) _submitted = false; }

    /// <summary>
    /// Registering a new stream ends the previous one with "superseded", so the older tab's handler
    /// sends that event and exits.
    /// </summary>
    private async Task Events(NetworkStream stream, string conn)
    {
        EventStream? current = null;
        lock (_gate)
        {
            if (!_closed)
            {
                _active?.End.TrySetResult("superseded");
                _active = current = new(conn);
            }
        }
        if (current is null) { await Reply(stream, 409).ConfigureAwait(false); return; }
        try
        {
            await Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n").ConfigureAwait(false);
            await Event(stream, "connected", new { conn }).ConfigureAwait(false);
            // The one-byte read completes when the client closes or the connection fails. Any byte
            // the client sends also counts as a disconnect.
            var disconnected = WaitForDisconnect(stream);
            // A heartbeat goes out every 5 seconds until the stream is ended or the client leaves.
            while (!current.End.Task.IsCompleted)
            {
                using var timer = new CancellationTokenSource();
                var tick = Task.Delay(TimeSpan.FromSeconds(5), timer.Token);
                var completed = await Task.WhenAny(tick, current.End.Task, disconnected).ConfigureAwait(false);
                if (completed != tick)
                {
                    // Cancelling stops the pending delay once the loop is left.
                    timer.Cancel();
                    // If the client is gone, no final event is sent.
                    if (completed == disconnected) return;
                    break;
                }
                await Event(stream, "heartbeat", new { ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }).ConfigureAwait(false);
            }
            // The reason is "superseded" or "closed" and doubles as the event name.
            var reason = await current.End.Task.ConfigureAwait(false);
            await Event(stream, reason, new
            {
                reason = reason == "superseded"
                    ? "A newer playground tab connected to Revit."
                    : "Revit closed the EMZ session."
            }).ConfigureAwait(false);
        }
        finally { lock (_gate) if (_active == current) _active = null; }
    }

    private static async Task WaitForDisconnect(NetworkStream stream)
    { try { await stream.ReadAsync(new byte[1]).ConfigureAwait(false); } catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { } }

    /// <summary>
    /// Dispose is idempotent. It waits up to one second for handlers and the accept loop, then
    /// disposes the remaining clients to break blocked reads and writes.
    /// </summary>
    public void Dispose()
    {
        KeyValuePair<TcpClient, Task>[] clients;
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            // Ending the active stream lets Events send its "closed" event before the handlers are
            // awaited.
            _active?.End.TrySetResult("closed");
            _listener.Stop();
            clients = _clients.ToArray();
        }
        if (!Task.WhenAll(clients.Select(c => c.Value).Append(_accept)).Wait(TimeSpan.FromSeconds(1)))
            foreach (var client in clients) client.Key.Dispose();
    }

    /// <summary>
    /// Reads into a fixed 16 KiB buffer until CRLF CRLF appears. Each scan restarts three bytes
    /// before the new data, so a terminator split across reads is still found; with previous at 10,
    /// the scan starts at index 7.
    /// </summary>
    private static async Task<Request> ReadRequest(NetworkStream stream)
    {
        var bytes = new byte[MaxHeaderBytes];
        var count = 0;
        var end = -1;
        while (end < 0 && count < bytes.Length)
        {
            var read = await stream.ReadAsync(bytes.AsMemory(count, bytes.Length - count)).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException();
            var previous = count;
            count += read;
            for (var index = Math.Max(0, previous - 3); index <= count - 4; index++)
                if (bytes[index] == 13 && bytes[index + 1] == 10 && bytes[index + 2] == 13 && bytes[index + 3] == 10)
                { end = index; break; }
        }
        // No terminator within the cap, or a buffer that filled first, becomes a 400.
        if (end < 0) throw new InvalidDataException();
        var lines = Encoding.ASCII.GetString(bytes, 0, end).Split("\r\n");
        var first = lines[0].Split(' ');
        // The request line needs exactly three space-separated parts, the HTTP/1.1 version, and a
        // path starting with "/".
        if (first.Length != 3 || first[2] != "HTTP/1.1" || !first[1].StartsWith("/", StringComparison.Ordinal)) throw new InvalidDataException();
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            // A header without a name, or a repeated name (compared case-insensitively), is
            // rejected.
            if (colon <= 0 || headers.ContainsKey(line[..colon])) throw new InvalidDataException();
            headers.Add(line[..colon], line[(colon + 1)..].Trim());
        }
        var length = 0;
        // Chunked bodies are refused. Content-Length must parse and lie between 0 and 16 MiB, and
        // a missing header means an empty body.
        if (headers.ContainsKey("Transfer-Encoding") ||
            (headers.TryGetValue("Content-Length", out var rawLength) &&
             (!int.TryParse(rawLength, out length) || length is < 0 or > MaxBodyBytes)))
            throw new InvalidDataException();
        var body = new byte[length];
        // Bytes read past the headers go into the body first, and any beyond the length are
        // dropped. With count 300 and end 200, 96 bytes are already there.
        var copied = Math.Min(length, count - end - 4);
        Array.Copy(bytes, end + 4, body, 0, copied);
        while (copied < length)
        { var read = await stream.ReadAsync(body.AsMemory(copied)).ConfigureAwait(false); if (read == 0) throw new EndOfStreamException(); copied += read; }
        // The query splits at the first "?". Pairs without "=" are ignored, and a repeated key
        // keeps its last value.
        var target = first[1].Split('?', 2);
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (target.Length == 2)
            foreach (var pair in target[1].Split('&'))
            {
                var part = pair.Split('=', 2);
                if (part.Length == 2) query[Uri.UnescapeDataString(part[0])] = Uri.UnescapeDataString(part[1]);
            }
        return new(first[0], target[0], query, headers, Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// A failure response with zeroed counts and the given message.
    /// </summary>
    internal static EmzCommitResponse Error(string error) => new(false, 0, 0, 0, 0, error);
    private static Task Json(NetworkStream stream, int status, EmzCommitResponse response) => Reply(stream, status, Encoding.UTF8.GetBytes(EmzJson.Serialize(response, false)), "application/json");
    /// <summary>
    /// Each event is one event line and one JSON data line, ended by a blank line.
    /// </summary>
    private static Task Event<T>(NetworkStream stream, string name, T data) => Write(stream, $"event: {name}\ndata: {EmzJson.Serialize(data, false)}\n\n");
    private static Task Write(NetworkStream stream, string text) { var bytes = Encoding.UTF8.GetBytes(text); return stream.WriteAsync(bytes).AsTask(); }
    private static async Task Reply(NetworkStream stream, int status, byte[]? body = null, string mime = "text/plain; charset=utf-8", string extra = "")
    {
        // Statuses not listed here get the reason phrase "Error".
        var reason = status switch { 200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found", 409 => "Conflict", 503 => "Service Unavailable", _ => "Error" };
        // extra must end with CRLF itself, as the gzip Content-Encoding header does.
        await Write(stream, $"HTTP/1.1 {status} {reason}\r\nContent-Type: {mime}\r\nContent-Length: {body?.Length ?? 0}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nX-Content-Type-Options: nosniff\r\n{extra}Connection: close\r\n\r\n").ConfigureAwait(false);
        if (body is { Length: > 0 }) await stream.WriteAsync(body).ConfigureAwait(false);
    }
    private static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or "" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".json" or ".map" => "application/json",
        _ => "application/octet-stream"
    };
    private static byte[] Gzip(string json)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps output readable after disposing the GZipStream writes the gzip footer.
        using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
        { var data = Encoding.UTF8.GetBytes(json); gzip.Write(data); }
        return output.ToArray();
    }
    private sealed record Request(string Method, string Path, Dictionary<string, string> Query, Dictionary<string, string> Headers, string Body);
    private sealed record EventStream(string Id)
    {
        /// <summary>
        /// Continuations run asynchronously, so TrySetResult called under _gate does not resume
        /// Events inline while the lock is held.
        /// </summary>
        public TaskCompletionSource<string> End { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
