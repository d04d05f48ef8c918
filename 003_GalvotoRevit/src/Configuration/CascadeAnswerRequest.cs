using System.Text.Json.Serialization;
using Galvoto.Compute.Configuration.MappingCascade;

namespace Galvoto.Revit.Configuration;

/// <summary>
/// The residual cascade questions sent to Galvoto's question service, each with an id its answer row
/// names. <see cref="CascadeAnswerResponse.ToRungThreeAnswers"/> reads the answers against it.
/// </summary>
internal sealed record CascadeAnswerRequest(
    int ContractVersion,
    string ViewName,
    IReadOnlyList<CascadeElementQuestionDto> ElementQuestions,
    IReadOnlyList<CascadeTagContentQuestionDto> TagContentQuestions,
    IReadOnlyList<CascadeTagBindingQuestionDto> TagBindingQuestions,
    IReadOnlyList<CascadeReferenceExampleDto> ReferenceExamples)
{
    [JsonIgnore]
    public int QuestionCount => ElementQuestions.Count + TagContentQuestions.Count + TagBindingQuestions.Count;

    public static CascadeAnswerRequest From(string viewName, CascadeResidual residual)
    {
        var elements = residual.ElementQuestions
            .Select((question, index) => new CascadeElementQuestionDto(
                "element-" + (index + 1),
                question.Identity.Group.ToString(),
                question.Identity.FamilyName,
                question.Identity.TypeName,
                question.Identity.UsageCount,
                question.CandidateInstanceNames,
                question.LocalFindings))
            .ToList();
        var contents = residual.TagContentQuestions
            .Select((question, index) => new CascadeTagContentQuestionDto(
                "content-" + (index + 1),
                question.Identity.Group.ToString(),
                question.Identity.TagFamilyName,
                question.Identity.TagFamilyTypeName,
                question.Identity.PlacedCount,
                Names(question.CandidateContentTypes),
                Names(question.AlreadyCoveredContentTypes),
                question.LocalFindings))
            .ToList();
        var bindings = residual.TagBindingQuestions
            .Select((question, index) => new CascadeTagBindingQuestionDto(
                "binding-" + (index + 1),
                question.Host.Group.ToString(),
                question.Host.FamilyName,
                question.Host.TypeName,
                Names(question.ContentNeedingCoverage),
                question.CandidateTags.Select(tag =>
                {
                    var evidence = question.CandidateEvidence.FirstOrDefault(item => item.Identity == tag);
                    return new CascadeTagCandidateDto(
                        tag.TagFamilyName,
                        tag.TagFamilyTypeName,
                        tag.PlacedCount,
                        evidence is null ? [] : Names(evidence.KnownDisplayedContentTypes),
                        evidence?.Confidence.ToString() ?? "Unknown");
                }).ToList(),
                Names(question.AlreadyCoveredForHost),
                question.LocalFindings))
            .ToList();
        var examples = residual.ReferenceExamples
            .Select(example => new CascadeReferenceExampleDto(
                example.Identity.Group.ToString(),
                example.Identity.FamilyName,
                example.Identity.TypeName,
                example.InstanceName,
                example.Rationale))
            .ToList();
        return new CascadeAnswerRequest(CascadeAnswerProtocol.ContractVersion, viewName, elements, contents, bindings, examples);
    }

    /// <summary>
    /// Splits the questions, in order, into requests of at most <paramref name="maxQuestions"/> questions; each
    /// keeps the view name, the reference examples and the question ids.
    /// </summary>
    public IReadOnlyList<CascadeAnswerRequest> Batch(int maxQuestions)
    {
        var questions = ElementQuestions.Select(question => (Kind: 0, Question: (object)question))
            .Concat(TagContentQuestions.Select(question => (Kind: 1, Question: (object)question)))
            .Concat(TagBindingQuestions.Select(question => (Kind: 2, Question: (object)question)))
            .ToList();
        var batches = new List<CascadeAnswerRequest>();
        for (var start = 0; start < questions.Count; start += Math.Max(1, maxQuestions))
        {
            var chunk = questions.Skip(start).Take(Math.Max(1, maxQuestions)).ToList();
            batches.Add(this with
            {
                ElementQuestions = chunk.Where(item => item.Kind == 0).Select(item => (CascadeElementQuestionDto)item.Question).ToList(),
                TagContentQuestions = chunk.Where(item => item.Kind == 1).Select(item => (CascadeTagContentQuestionDto)item.Question).ToList(),
                TagBindingQuestions = chunk.Where(item => item.Kind == 2).Select(item => (CascadeTagBindingQuestionDto)item.Question).ToList()
            });
        }

        return batches;
    }

    private static IReadOnlyList<string> Names<T>(IEnumerable<T> values) => values.Select(value => value!.ToString()!).ToList();
}

/// <summary>An answer from the question service that breaks the cascade answer contract.</summary>
internal sealed class CascadeAnswerProtocolException : Exception
{
    public CascadeAnswerProtocolException(string message)
        : base(message)
    {
    }
}
