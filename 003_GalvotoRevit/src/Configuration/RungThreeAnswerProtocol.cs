/*
 * Turns a backend's reply to a cascade question request into RungThreeAnswers, checking it against
 * the request that produced it. The response record holds three lists of answer rows, and
 * ToRungThreeAnswers first requires the contract versions to match and then indexes each list by
 * question ID. It then walks the request's questions, keeps only those that have an answer, and
 * builds element, tag content and tag binding answers from the question's identity plus the
 * answer's status and payload. Any breach of the protocol raises CascadeAnswerProtocolException
 * rather than being skipped.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.MappingCascade;
using Galvoto.Client;

namespace Galvoto.Revit.Configuration;

internal sealed record CascadeTagCandidateDto(
    string TagFamilyName,
    string TagFamilyTypeName,
    int PlacedCount,
    IReadOnlyList<string> KnownDisplayedContentTypes,
    string ContentConfidence);

internal sealed record CascadeReferenceExampleDto(
    string ElementGroup,
    string FamilyName,
    string TypeName,
    string InstanceName,
    string Rationale);

internal sealed record CascadeAnswerResponse(
    int ContractVersion,
    IReadOnlyList<CascadeElementAnswerDto> ElementAnswers,
    IReadOnlyList<CascadeTagContentAnswerDto> TagContentAnswers,
    IReadOnlyList<CascadeTagBindingAnswerDto> TagBindingAnswers)
{
    /// <summary>
    /// Output order follows the request's question lists, not the response rows. A question with no
    /// answer row is dropped from the result without an error, so the result can hold fewer entries
    /// than there were questions.
    /// </summary>
    public RungThreeAnswers ToRungThreeAnswers(CascadeAnswerRequest request)
    {
        // The version check runs before any row is read, so no row is interpreted under a
        // mismatched contract.
        if (ContractVersion != request.ContractVersion)
            throw new CascadeAnswerProtocolException(
                $"Cascade answer contract version {ContractVersion} does not match request version {request.ContractVersion}.");

        var elementAnswers = IndexAtMostOnce(
            request.ElementQuestions.Select(question => question.QuestionId).ToList(),
            ElementAnswers,
            answer => answer.QuestionId,
            "element");
        var tagContentAnswers = IndexAtMostOnce(
            request.TagContentQuestions.Select(question => question.QuestionId).ToList(),
            TagContentAnswers,
            answer => answer.QuestionId,
            "tag content");
        var tagBindingAnswers = IndexAtMostOnce(
            request.TagBindingQuestions.Select(question => question.QuestionId).ToList(),
            TagBindingAnswers,
            answer => answer.QuestionId,
            "tag binding");

        var ordinaryElements = request.ElementQuestions
            .Where(question => elementAnswers.ContainsKey(question.QuestionId))
            .Select(question =>
            {
                var answer = elementAnswers[question.QuestionId];
                // A declined element gets a null instance name. An answered element must supply a
                // non-blank name, which is trimmed. Group, family and type always come from the
                // question, so the reply cannot change which element the answer describes.
                var answered = IsAnswered(answer.Status, question.QuestionId);
                if (answered && string.IsNullOrWhiteSpace(answer.InstanceName))
                    throw new CascadeAnswerProtocolException($"Answered element result '{question.QuestionId}' omitted instanceName.");
                return new ElementAnswer(
                    ParseGroup(question.ElementGroup),
                    question.FamilyName,
                    question.TypeName,
                    answered ? answer.InstanceName.Trim() : null,
                    answer.Rationale ?? string.Empty);
            })
            .ToList();
        var tagContent = request.TagContentQuestions
            .Where(question => tagContentAnswers.ContainsKey(question.QuestionId))
            .Select(question =>
            {
                var answer = tagContentAnswers[question.QuestionId];
                var answered = IsAnswered(answer.Status, question.QuestionId);
                // A declined question yields an empty content list. ParseContentTypes returns an
                // empty list for a missing list, so an answered row with a null or empty list is
                // caught by the count check below.
                var contentTypes = answered
                    ? ParseContentTypes(answer.DisplayedContentTypes, question.QuestionId)
                    : [];
                if (answered && contentTypes.Count == 0)
                    throw new CascadeAnswerProtocolException($"Answered tag content result '{question.QuestionId}' omitted displayedContentTypes.");
                return new TagContentAnswer(
                    question.TagFamilyName,
                    question.TagFamilyTypeName,
                    contentTypes,
                    answer.Rationale ?? string.Empty,
                    ParseGroup(question.ElementGroup));
            })
            .ToList();
        var tagBindings = request.TagBindingQuestions
            .Where(question => tagBindingAnswers.ContainsKey(question.QuestionId))
            .Select(question =>
            {
                var answer = tagBindingAnswers[question.QuestionId];
                var answered = IsAnswered(answer.Status, question.QuestionId);
                var contentTypes = answered
                    ? ParseContentTypes(answer.CoveredContentTypes, question.QuestionId)
                    : [];
                // An answered binding needs a tag family, a tag type and at least one covered
                // content type. Unlike the element instance name, the tag names are passed on
                // without trimming.
                if (answered && (
                    string.IsNullOrWhiteSpace(answer.TagFamilyName) ||
                    string.IsNullOrWhiteSpace(answer.TagFamilyTypeName) ||
                    contentTypes.Count == 0))
                    throw new CascadeAnswerProtocolException($"Answered tag binding result '{question.QuestionId}' omitted its tag or coveredContentTypes.");
                return new TagBindingAnswer(
                    ParseGroup(question.ElementGroup),
                    question.HostFamilyName,
                    question.HostTypeName,
                    answered ? answer.TagFamilyName : null,
                    answered ? answer.TagFamilyTypeName : null,
                    contentTypes,
                    answer.Rationale ?? string.Empty);
            })
            .ToList();

        return new RungThreeAnswers(ordinaryElements, tagContent, tagBindings);
    }

    /// <summary>
    /// Maps each answer row to its question ID using ordinal comparison and throws on null rows,
    /// IDs that are blank or unknown, and repeated IDs. A missing list counts as empty. The
    /// returned ID is trimmed but the expected IDs are not, so a returned " q1 " matches an
    /// expected "q1". Two rows " q1" and "q1" count as a duplicate.
    /// </summary>
    private static IReadOnlyDictionary<string, TAnswer> IndexAtMostOnce<TAnswer>(
        IReadOnlyList<string> expectedIds,
        IReadOnlyList<TAnswer>? answers,
        Func<TAnswer, string> getId,
        string answerKind)
    {
        answers ??= [];
        var expected = expectedIds.ToHashSet(StringComparer.Ordinal);
        var indexed = new Dictionary<string, TAnswer>(StringComparer.Ordinal);
        foreach (var answer in answers)
        {
            if (answer is null)
                throw new CascadeAnswerProtocolException($"The backend returned a null {answerKind} answer row.");
            var id = getId(answer)?.Trim();
            if (string.IsNullOrWhiteSpace(id) || !expected.Contains(id))
                throw new CascadeAnswerProtocolException($"The backend returned an unknown {answerKind} question ID '{id ?? "<null>"}'.");
            if (indexed.ContainsKey(id))
                throw new CascadeAnswerProtocolException($"The backend returned {answerKind} question ID '{id}' more than once.");
            indexed[id] = answer;
        }
        return indexed;
    }

    /// <summary>
    /// The status is matched case-insensitively, so "Answered" and "DECLINED" are accepted. A null
    /// status or any other value throws an error that names the question.
    /// </summary>
    private static bool IsAnswered(string status, string questionId)
    {
        if (string.Equals(status, "answered", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(status, "declined", StringComparison.OrdinalIgnoreCase))
            return false;
        throw new CascadeAnswerProtocolException($"Question '{questionId}' returned unsupported status '{status ?? "<null>"}'.");
    }

    private static ElementGroup ParseGroup(string value) => EnumHelper.Parse<ElementGroup>(value, true);

    /// <summary>
    /// Converts names to ContentType values in their given order and keeps duplicates.
    /// Enum.TryParse also accepts numeric strings such as "99" that match no member, so IsDefined
    /// is needed to reject them. Any rejected name fails the whole answer.
    /// </summary>
    private static IReadOnlyList<ContentType> ParseContentTypes(IReadOnlyList<string>? names, string questionId)
    {
        var parsed = new List<ContentType>();
        foreach (var name in names ?? [])
        {
            if (!Enum.TryParse<ContentType>(name, true, out var value) || !Enum.IsDefined(typeof(ContentType), value))
                throw new CascadeAnswerProtocolException($"Question '{questionId}' returned unknown content type '{name}'.");
            parsed.Add(value);
        }
        return parsed;
    }
}
