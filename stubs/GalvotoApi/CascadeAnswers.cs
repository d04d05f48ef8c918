// Stand-in for the Galvoto backend: the tag-mapping question service. It answers each question only from the
// candidates the request itself offers, by matching words of the candidate names against the family, type and tag
// names asked about, and declines where nothing matches. The answer follows the contract version it is sent.
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace GalvotoApi;

/// <summary>
/// Checks the bearer user and the contractVersion, then answers the element, tag-content and
/// tag-binding questions in turn, each giving an answered or declined object keyed by its
/// questionId, and returns the three arrays with the version copied back. Candidates are ranked by
/// how many lower-case words they share with the names asked about. A tag binding counts only
/// needed content that is not already covered for the host, and a tie keeps the first offered
/// candidate.
/// </summary>
internal sealed class CascadeAnswers
{
    public void Register(Router router) => router.Add("POST", "api/v1/tag-mapping/cascade-answers", Answer);

    private static Reply Answer(Request request)
    {
        Accounts.Current.RequireUser(request);
        if (request.Body is not JsonObject body || body["contractVersion"] is not JsonValue version)
            throw new ApiError(400, "VALIDATION_ERROR", "'contractVersion' is required.");

        var elementAnswers = new JsonArray();
        foreach (var question in Items(body, "elementQuestions"))
        {
            var asked = Words(Text(question, "familyName"), Text(question, "typeName"));
            var candidates = Strings(question, "candidateInstanceNames");
            var best = candidates
                .Select(name => (Name: name, Score: Words(name).Count(asked.Contains)))
                .Where(c => c.Score > 0)
                .OrderByDescending(c => c.Score)
                .Select(c => c.Name)
                .FirstOrDefault();
            elementAnswers.Add(best != null
                ? Answered(question, "Offered candidate matching the family and type names.", ("instanceName", best))
                : candidates.Count == 1
                    ? Answered(question, "The only offered candidate.", ("instanceName", candidates[0]))
                    : Declined(question, "No offered instance name matches this family or type."));
        }

        var tagContentAnswers = new JsonArray();
        foreach (var question in Items(body, "tagContentQuestions"))
        {
            var asked = Words(Text(question, "tagFamilyName"), Text(question, "tagFamilyTypeName"));
            var shown = Strings(question, "candidateContentTypes").Where(type => Words(type).Any(asked.Contains)).ToArray();
            tagContentAnswers.Add(shown.Length == 0
                ? Declined(question, "The tag's names name none of the offered content types.")
                : Answered(question, "Content types named by the tag family or type.", ("displayedContentTypes", ToArray(shown))));
        }

        var tagBindingAnswers = new JsonArray();
        foreach (var question in Items(body, "tagBindingQuestions"))
        {
            var needed = Strings(question, "contentNeedingCoverage").Except(Strings(question, "alreadyCoveredForHost")).ToList();
            var best = Items(question, "candidateTags")
                .Select(tag => (Tag: tag, Covered: Strings(tag, "knownDisplayedContentTypes").Intersect(needed).ToArray()))
                .Where(c => c.Covered.Length > 0)
                .OrderByDescending(c => c.Covered.Length)
                .FirstOrDefault();
            tagBindingAnswers.Add(best.Tag == null
                ? Declined(question, "No offered tag shows the content this host needs.")
                : Answered(question, "Offered tag showing the most of the needed content.",
                    ("tagFamilyName", Text(best.Tag, "tagFamilyName")),
                    ("tagFamilyTypeName", Text(best.Tag, "tagFamilyTypeName")),
                    ("coveredContentTypes", ToArray(best.Covered))));
        }

        Console.WriteLine($"  cascade answers for view '{Text(body, "activeViewName")}': {elementAnswers.Count} element, {tagContentAnswers.Count} tag content, {tagBindingAnswers.Count} tag binding question(s)");
        return Reply.Ok(new JsonObject
        {
            ["contractVersion"] = version.DeepClone(),
            ["elementAnswers"] = elementAnswers,
            ["tagContentAnswers"] = tagContentAnswers,
            ["tagBindingAnswers"] = tagBindingAnswers,
        });
    }

    private static JsonObject Answered(JsonObject question, string rationale, params (string Name, JsonNode? Value)[] fields)
    {
        var answer = new JsonObject { ["questionId"] = Text(question, "questionId"), ["status"] = "answered", ["rationale"] = rationale };
        foreach (var (name, value) in fields)
            answer[name] = value;
        return answer;
    }

    private static JsonObject Declined(JsonObject question, string rationale) =>
        new() { ["questionId"] = Text(question, "questionId"), ["status"] = "declined", ["rationale"] = rationale };

    private static IEnumerable<JsonObject> Items(JsonObject parent, string name) =>
        (parent[name] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();

    private static List<string> Strings(JsonObject parent, string name) =>
        (parent[name] as JsonArray)?.OfType<JsonValue>().Select(v => v.ToString()).ToList() ?? new List<string>();

    private static string Text(JsonObject parent, string name) => parent[name] is JsonValue value ? value.ToString() : "";

    private static JsonArray ToArray(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    /// <summary>Lower-case words, splitting on non-letters and at camel-case humps: "ElbowRadius" gives elbow, radius.</summary>
    private static HashSet<string> Words(params string[] texts) => new(
        texts.SelectMany(text => Regex.Matches(text ?? "", "[A-Z]?[a-z]+|[A-Z]+(?![a-z])|[0-9]+").Cast<Match>())
            .Select(match => match.Value.ToLowerInvariant()),
        StringComparer.Ordinal);
}
