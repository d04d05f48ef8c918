// Stand-in for the Galvoto backend: licences (always refused), the safety switch, telemetry, bug reports and the
// founder chat. Everything received is kept in memory and printed.
using System.Text.Json.Nodes;

namespace GalvotoApi;

/// <summary>
/// Every handler except the safety status requires a signed-in user. Telemetry events are kept
/// under a new Guid together with the sender's email, so feedback and aftercare can find only that
/// user's events. Chat messages are kept per email and founder, are listed together by creation
/// time, and are marked read up to a given time. The safety status reports the plugin as enabled
/// and each --paused feature as disabled.
/// </summary>
internal sealed class Services
{
    private readonly Options _options;
    private readonly Dictionary<Guid, JsonObject> _events = new();
    private readonly List<JsonObject> _errors = new();
    private readonly List<JsonObject> _bugReports = new();
    // user email -> founder -> messages, oldest first
    private readonly Dictionary<string, Dictionary<string, List<JsonObject>>> _chats = new(StringComparer.OrdinalIgnoreCase);

    public Services(Options options) => _options = options;

    public void Register(Router router)
    {
        router.Add("GET", "api/v1/licenses/validate", ValidateLicense);
        router.Add("POST", "api/v1/licenses/activate", ActivateLicense);
        router.Add("GET", "api/v1/safety/status", SafetyStatus);
        router.Add("POST", "api/v1/telemetry", RecordEvent);
        router.Add("PATCH", "api/v1/telemetry/{eventId}/feedback", Feedback);
        router.Add("PATCH", "api/v1/telemetry/{eventId}/aftercare", Aftercare);
        router.Add("POST", "api/v1/telemetry/errors", r => Keep(r, _errors, "error report"));
        router.Add("POST", "api/v1/telemetry/bug-reports", r => Keep(r, _bugReports, "bug report"));
        router.Add("GET", "api/v1/chat", GetChat);
        router.Add("POST", "api/v1/chat/{founder}/messages", SendChat);
        router.Add("POST", "api/v1/chat/{founder}/read", MarkChatRead);
    }

    /// <summary>The stand-in holds no licences: every machine validates as unlicensed.</summary>
    private static Reply ValidateLicense(Request request)
    {
        var email = Accounts.Current.RequireUser(request);
        if (string.IsNullOrWhiteSpace(request.Query["machineId"]))
            throw new ApiError(400, "VALIDATION_ERROR", "'machineId' is required.");
        Console.WriteLine($"  licence validate for {email} on {request.Query["machineId"]}: no licence");
        return Reply.Ok(new JsonObject { ["valid"] = false, ["reason"] = "no_license", ["license"] = null });
    }

    /// <summary>...and no licence can be activated.</summary>
    private static Reply ActivateLicense(Request request)
    {
        var email = Accounts.Current.RequireUser(request);
        Console.WriteLine($"  licence activation refused for {email} on {request.Str("machineId")}");
        throw new ApiError(403, "LICENSE_NOT_FOUND", "This account has no Galvoto licence to activate on this machine.");
    }

    private Reply SafetyStatus(Request request)
    {
        var features = new JsonObject();
        foreach (var feature in _options.PausedFeatures)
            features[feature] = new JsonObject { ["enabled"] = false, ["title"] = null, ["message"] = null };
        return Reply.Ok(new JsonObject { ["pluginEnabled"] = true, ["pluginTitle"] = null, ["pluginMessage"] = null, ["features"] = features });
    }

    private Reply RecordEvent(Request request)
    {
        var email = Accounts.Current.RequireUser(request);
        request.Required("type");
        var id = Guid.NewGuid();
        var stored = (JsonObject)request.Body!.DeepClone();
        stored["user"] = email;
        _events[id] = stored;
        Console.WriteLine($"  telemetry event {id} from {email}: {request.Body!.ToJsonString()}");
        return Reply.Ok(new JsonArray(new JsonObject { ["id"] = id }));
    }

    private Reply Feedback(Request request)
    {
        var (id, stored) = FindEvent(request);
        var feedback = new JsonObject
        {
            ["rating"] = request.Body?["rating"]?.DeepClone(),
            ["reasons"] = request.Body?["reasons"]?.DeepClone() ?? new JsonArray(),
            ["otherNote"] = request.Body?["otherNote"]?.DeepClone(),
            ["updatedAt"] = DateTimeOffset.UtcNow,
        };
        stored["feedback"] = feedback;
        Console.WriteLine($"  feedback on {id}: {feedback.ToJsonString()}");
        return Reply.Ok(new JsonObject { ["id"] = id, ["feedback"] = feedback.DeepClone() });
    }

    private Reply Aftercare(Request request)
    {
        var (id, stored) = FindEvent(request);
        stored["aftercare"] = request.Body?.DeepClone();
        Console.WriteLine($"  aftercare on {id}: {request.Body?.ToJsonString()}");
        return Reply.Ok(new JsonObject { ["id"] = id });
    }

    private (Guid Id, JsonObject Stored) FindEvent(Request request)
    {
        var email = Accounts.Current.RequireUser(request);
        if (!Guid.TryParse(request.Captures[0], out var id) || !_events.TryGetValue(id, out var stored) || (string?)stored["user"] != email)
            throw new ApiError(404, "TELEMETRY_EVENT_NOT_FOUND", $"No telemetry event {request.Captures[0]} for this account.");
        if (request.Body is not JsonObject)
            throw new ApiError(400, "VALIDATION_ERROR", "A JSON object body is required.");
        return (id, stored);
    }

    private static Reply Keep(Request request, List<JsonObject> store, string kind)
    {
        var email = Accounts.Current.RequireUser(request);
        if (request.Body is not JsonObject body)
            throw new ApiError(400, "VALIDATION_ERROR", "A JSON object body is required.");
        var id = Guid.NewGuid().ToString();
        var stored = (JsonObject)body.DeepClone();
        stored["id"] = id;
        stored["user"] = email;
        store.Add(stored);
        Console.WriteLine($"  {kind} {id} from {email}: {body.ToJsonString()}");
        return Reply.Ok(new JsonObject { ["id"] = id });
    }

    private Reply GetChat(Request request)
    {
        var messages = Threads(Accounts.Current.RequireUser(request)).Values
            .SelectMany(thread => thread)
            .OrderBy(message => message["createdAt"]!.GetValue<DateTimeOffset>())
            .Select(message => message.DeepClone());
        return Reply.Ok(new JsonObject { ["messages"] = new JsonArray(messages.ToArray()) });
    }

    private Reply SendChat(Request request)
    {
        var email = Accounts.Current.RequireUser(request);
        var founder = request.Captures[0];
        var message = new JsonObject
        {
            ["id"] = Guid.NewGuid(),
            ["founder"] = founder,
            ["sender"] = "user",
            ["body"] = request.Required("body"),
            ["createdAt"] = DateTimeOffset.UtcNow,
            ["readAt"] = null,
            ["clientId"] = request.Str("clientId"),
        };
        var threads = Threads(email);
        if (!threads.TryGetValue(founder, out var thread))
            threads[founder] = thread = new List<JsonObject>();
        thread.Add(message);
        Console.WriteLine($"  chat {email} -> {founder}: {message["body"]}");
        return Reply.Ok(message.DeepClone());
    }

    private Reply MarkChatRead(Request request)
    {
        var email = Accounts.Current.RequireUser(request);
        var through = request.Body?["through"]?.GetValue<DateTimeOffset>()
            ?? throw new ApiError(400, "VALIDATION_ERROR", "'through' is required.");
        var now = DateTimeOffset.UtcNow;
        var marked = 0;
        if (Threads(email).TryGetValue(request.Captures[0], out var thread))
        {
            foreach (var message in thread.Where(m => m["readAt"] is null && m["createdAt"]!.GetValue<DateTimeOffset>() <= through))
            {
                message["readAt"] = now;
                marked++;
            }
        }

        Console.WriteLine($"  chat {email} read {request.Captures[0]} through {through:O}: {marked} message(s)");
        return Reply.Ok(new JsonObject());
    }

    private Dictionary<string, List<JsonObject>> Threads(string email)
    {
        if (!_chats.TryGetValue(email, out var threads))
            _chats[email] = threads = new Dictionary<string, List<JsonObject>>(StringComparer.Ordinal);
        return threads;
    }
}
