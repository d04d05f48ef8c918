// Stand-in for the Galvoto backend: a small HTTP server (HttpListener on 127.0.0.1) answering the endpoints that
// Galvoto.Client, the host's updater and the pack call, in the {success, data} envelope. State lives in memory.
//
//   mono GalvotoApi.exe --port 5080 --email user@example.com --password secret
//                       [--paused AutoTag,CutDucts] [--releases <folder with pack zips>]
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalvotoApi;

/// <summary>
/// Main parses the options, registers the route handlers on one Router and hands each accepted
/// HttpListener context to the thread pool. The Router matches the raw path against templates
/// turned into case-insensitive regexes and runs the handler under one lock. It writes the
/// {success, data} envelope, raw bytes, or an error envelope built from ApiError or from any other
/// exception as a 500. A path that matches only under another method gives 405 and an unmatched
/// path gives 404; a missing, unknown or incomplete option exits with code 2.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("usage: mono GalvotoApi.exe --port N --email E --password P [--paused Id1,Id2] [--releases DIR]");
            return 2;
        }

        var router = new Router();
        new Accounts(options).Register(router);
        new Services(options).Register(router);
        new CascadeAnswers().Register(router);
        new Releases(options.ReleasesDirectory).Register(router);

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
        listener.Start();
        Console.WriteLine($"Galvoto backend stand-in listening on http://127.0.0.1:{options.Port}/ (account {options.Email})");
        while (true)
        {
            var context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => router.Serve(context));
        }
    }
}

internal sealed class Options
{
    public int Port { get; private set; }
    public string Email { get; private set; } = "";
    public string Password { get; private set; } = "";
    public List<string> PausedFeatures { get; } = new();
    public string? ReleasesDirectory { get; private set; }

    public static Options Parse(string[] args)
    {
        var options = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException($"Missing value after {args[i]}.");
            switch (args[i++])
            {
                case "--port": options.Port = int.Parse(value); break;
                case "--email": options.Email = value.Trim(); break;
                case "--password": options.Password = value; break;
                case "--paused": options.PausedFeatures.AddRange(value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim())); break;
                case "--releases": options.ReleasesDirectory = Path.GetFullPath(value); break;
                default: throw new ArgumentException($"Unknown option {args[i - 1]}.");
            }
        }

        if (options.Port <= 0 || options.Email.Length == 0 || options.Password.Length == 0)
            throw new ArgumentException("--port, --email and --password are required.");
        return options;
    }
}

/// <summary>An error answered as {"success":false,"error":{"code","message"}} with the HTTP status.</summary>
internal sealed class ApiError : Exception
{
    public ApiError(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }
    public string Code { get; }
}

internal sealed class Request
{
    public Request(HttpListenerRequest raw, string[] captures, JsonNode? body)
    {
        Raw = raw;
        Captures = captures;
        Body = body;
    }

    public HttpListenerRequest Raw { get; }
    public string[] Captures { get; }
    public JsonNode? Body { get; }
    public NameValueCollection Query => Raw.QueryString;
    public string Root => Raw.Url.GetLeftPart(UriPartial.Authority) + "/";

    public string? Str(string name) => Body is JsonObject obj && obj[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    public string Required(string name) =>
        string.IsNullOrWhiteSpace(Str(name)) ? throw new ApiError(400, "VALIDATION_ERROR", $"'{name}' is required.") : Str(name)!;

    public string? BearerToken
    {
        get
        {
            var header = Raw.Headers["Authorization"];
            return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }
    }
}

/// <summary>Either a JSON envelope payload, raw bytes, a redirect or plain text.</summary>
internal sealed class Reply
{
    public int Status { get; set; } = 200;
    public JsonNode? Data { get; set; }
    public byte[]? Bytes { get; set; }
    public string ContentType { get; set; } = "application/json; charset=utf-8";
    public string? Location { get; set; }

    public static Reply Ok(JsonNode? data) => new() { Data = data };
    public static Reply Text(string text) => new() { Bytes = Encoding.UTF8.GetBytes(text), ContentType = "text/plain; charset=utf-8" };
    public static Reply Redirect(string location) => new() { Status = 302, Location = location, Bytes = Array.Empty<byte>() };
}

internal sealed class Router
{
    private readonly List<(string Method, Regex Pattern, Func<Request, Reply> Handler)> _routes = new();
    private readonly object _gate = new();

    /// <summary>Path templates are root-relative without the leading slash; {x} matches one segment.</summary>
    public void Add(string method, string template, Func<Request, Reply> handler)
    {
        var pattern = "^/" + Regex.Replace(Regex.Escape(template), @"\\\{\w+}", "([^/]+)") + "$";
        _routes.Add((method, new Regex(pattern, RegexOptions.IgnoreCase), handler));
    }

    public void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        try
        {
            reply = Dispatch(request);
        }
        catch (ApiError error)
        {
            reply = new Reply { Status = error.Status, Data = null };
            reply.Bytes = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["success"] = false,
                ["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message },
            }.ToJsonString());
        }
        catch (Exception ex)
        {
            Console.WriteLine("  unhandled: " + ex);
            reply = new Reply { Status = 500 };
            reply.Bytes = Encoding.UTF8.GetBytes(new JsonObject
            {
                ["success"] = false,
                ["error"] = new JsonObject { ["code"] = "INTERNAL_ERROR", ["message"] = ex.Message },
            }.ToJsonString());
        }

        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} -> {reply.Status}");
        try
        {
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(new JsonObject { ["success"] = true, ["data"] = reply.Data }.ToJsonString());
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            if (reply.Location != null)
                context.Response.RedirectLocation = reply.Location;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException)
        {
            Console.WriteLine("  client went away: " + ex.Message);
        }
    }

    private Reply Dispatch(HttpListenerRequest request)
    {
        // The raw path keeps an escaped '/' inside a segment (a founder id) from splitting it.
        var path = request.RawUrl.Split('?')[0];
        var pathMatched = false;
        foreach (var (method, pattern, handler) in _routes)
        {
            var match = pattern.Match(path);
            if (!match.Success)
                continue;
            pathMatched = true;
            if (!string.Equals(method, request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                continue;

            var captures = match.Groups.Cast<Group>().Skip(1).Select(g => Uri.UnescapeDataString(g.Value)).ToArray();
            var body = ReadBody(request);
            // One request at a time: the state is plain collections and the traffic is one user's.
            lock (_gate)
                return handler(new Request(request, captures, body));
        }

        throw pathMatched
            ? new ApiError(405, "METHOD_NOT_ALLOWED", $"{request.HttpMethod} is not allowed on {path}.")
            : new ApiError(404, "NOT_FOUND", $"No endpoint {path}.");
    }

    private static JsonNode? ReadBody(HttpListenerRequest request)
    {
        if (!request.HasEntityBody)
            return null;
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException ex)
        {
            throw new ApiError(400, "VALIDATION_ERROR", "The request body is not valid JSON: " + ex.Message);
        }
    }
}
