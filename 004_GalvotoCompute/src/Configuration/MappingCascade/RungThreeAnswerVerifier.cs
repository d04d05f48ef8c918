/*
 * Checks an external caller's answers to three kinds of cascade questions against the questions
 * actually asked in the residual, and sorts each answer into an accepted list or a reasoned
 * rejection. Element answers, tag content answers and tag binding answers each go through their
 * own pass. Every pass keys the questions by identity, then walks the answers in order, and the
 * first failing check decides the rejection. All three passes append to one shared rejection list.
 * Tag content is verified before tag bindings because the accepted content answers, together with
 * the deterministic readings in the local resolution, feed the placed-alternative check on
 * bindings.
 */
namespace Galvoto.Compute.Configuration.MappingCascade;

/// <summary>
/// Verifies externally supplied rung-three answers against the closed vocabulary
/// of questions that were asked.
/// </summary>
public sealed class RungThreeAnswerVerifier : IRungThreeAnswerVerifier
{
    /// <summary>
    /// Rejections collect in pass order: element first, then tag content, then binding. The
    /// tagContent result here is the accepted, group-normalised list, not the raw answers.
    /// </summary>
    public VerifiedAnswers Verify(
        CascadeResidual residual,
        CascadeResolution localResolution,
        RungThreeAnswers answers)
    {
        var rejections = new List<AnswerRejection>();
        var elementAnswers = VerifyElementAnswers(residual, answers.ElementAnswers, rejections);
        var tagContent = VerifyTagContentAnswers(residual, answers.TagContentAnswers, rejections);
        var tagBindings = VerifyTagBindingAnswers(
            residual,
            localResolution,
            tagContent,
            answers.TagBindingAnswers,
            rejections);
        return new VerifiedAnswers(elementAnswers, tagContent, tagBindings, rejections);
    }

    private static IReadOnlyList<ElementAnswer> VerifyElementAnswers(
        CascadeResidual residual,
        IReadOnlyList<ElementAnswer> answers,
        List<AnswerRejection> rejections)
    {
        // When several questions share the same group, family and type, only the first one's
        // candidate list is used for checking.
        var questions = residual.ElementQuestions
            .GroupBy(question => new ElementKey(
                question.Identity.Group,
                question.Identity.FamilyName,
                question.Identity.TypeName))
            .ToDictionary(
                group => group.Key,
                group => group.First());

        var accepted = new List<ElementAnswer>();
        var answeredIdentities = new HashSet<ElementKey>();
        foreach (var answer in answers)
        {
            // Used only as the label in rejection messages; matching goes through the key below.
            var identity = $"{answer.Group} '{answer.FamilyName}: {answer.TypeName}'";
            var key = new ElementKey(answer.Group, answer.FamilyName, answer.TypeName);

            if (!questions.TryGetValue(key, out var question))
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.UnaskedQuestion,
                    "No element question was asked for this identity."));
                continue;
            }

            // A null instance name is a declined answer. It is dropped before it is recorded as
            // answered, so a later non-null answer for the same identity can still be accepted.
            if (answer.InstanceName is null)
            {
                continue;
            }

            // An identity counts as answered as soon as its first non-null answer reaches this
            // point, even if that answer then fails the candidate check. Any later answer for it
            // is reported as a duplicate.
            if (!answeredIdentities.Add(key))
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.DuplicateAnswer,
                    "More than one element answer was submitted for this identity."));
                continue;
            }

            // Ordinal comparison, so candidate names must match case and characters exactly.
            if (!question.CandidateInstanceNames.Contains(answer.InstanceName, StringComparer.Ordinal))
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.NotAnOfferedCandidate,
                    $"'{answer.InstanceName}' was not among the {question.CandidateInstanceNames.Count} candidates offered."));
                continue;
            }

            accepted.Add(answer);
        }

        return accepted;
    }

    private static IReadOnlyList<TagContentAnswer> VerifyTagContentAnswers(
        CascadeResidual residual,
        IReadOnlyList<TagContentAnswer> answers,
        List<AnswerRejection> rejections)
    {
        // Grouped by name only, keeping every question, because the category is settled per answer
        // below rather than in the key.
        var questionsByName = residual.TagContentQuestions
            .GroupBy(question => new TagNameKey(
                question.Identity.TagFamilyName,
                question.Identity.TagFamilyTypeName))
            .ToDictionary(
                group => group.Key,
                group => group.ToList());

        var accepted = new List<TagContentAnswer>();
        foreach (var answer in answers)
        {
            var identity = answer.Group is { } answerGroup
                ? $"{answerGroup} tag '{answer.TagFamilyName}: {answer.TagFamilyTypeName}'"
                : $"tag '{answer.TagFamilyName}: {answer.TagFamilyTypeName}'";
            var nameKey = new TagNameKey(answer.TagFamilyName, answer.TagFamilyTypeName);
            if (!questionsByName.TryGetValue(nameKey, out var nameMatches))
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.UnaskedQuestion,
                    "No tag content question was asked for this tag."));
                continue;
            }

            // With a group on the answer, only questions whose group TagCategoryScope.Matches
            // accepts are kept. Without one, every question with this name is a candidate.
            var candidates = answer.Group is { } group
                ? nameMatches
                    .Where(candidate => TagCategoryScope.Matches(group, candidate.Identity.Group))
                    .ToList()
                : nameMatches.ToList();
            var scopes = candidates
                .Select(candidate => TagCategoryScope.For(candidate.Identity.Group))
                .Distinct()
                .ToList();
            if (candidates.Count == 0)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.UnaskedQuestion,
                    "The answer's tag category does not match the category asked."));
                continue;
            }

            // Several candidates are allowed only when they all map to one scope. For example, an
            // answer without a group for a name asked under two groups in different scopes is
            // ambiguous and is rejected.
            if (scopes.Count != 1)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.AmbiguousTagCategory,
                    "The tag family/type name belongs to more than one category scope."));
                continue;
            }

            // The first matching question in residual order supplies both the allowed content
            // types and the group stamped onto the accepted answer.
            var question = candidates[0];
            // An answer that displays no content is dropped without a rejection.
            if (answer.DisplayedContentTypes.Count == 0)
                continue;

            // Every displayed type must be offered. The message names all offending types at once
            // rather than only the first.
            var unsupported = answer.DisplayedContentTypes
                .Where(contentType => !question.CandidateContentTypes.Contains(contentType))
                .ToList();
            if (unsupported.Count > 0)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.UnsupportedContentType,
                    $"{string.Join(", ", unsupported)} is not carried by any {question.Identity.Group} instance."));
                continue;
            }

            // The copy carries the question's group, so the later content lookup is keyed by the
            // asked category, whatever group the answer gave or omitted.
            accepted.Add(answer with { Group = question.Identity.Group });
        }

        return accepted;
    }

    private static IReadOnlyList<TagBindingAnswer> VerifyTagBindingAnswers(
        CascadeResidual residual,
        CascadeResolution localResolution,
        IReadOnlyList<TagContentAnswer> acceptedTagContent,
        IReadOnlyList<TagBindingAnswer> answers,
        List<AnswerRejection> rejections)
    {
        // Questions are keyed by host identity, and the first question wins for duplicate hosts.
        var questions = residual.TagBindingQuestions
            .GroupBy(question => new ElementKey(
                question.Host.Group,
                question.Host.FamilyName,
                question.Host.TypeName))
            .ToDictionary(group => group.Key, group => group.First());

        // Only enabled bindings from the local resolution count as existing coverage, never
        // answers accepted earlier in this pass.
        var existingCoverage = BuildExistingCoverage(localResolution);
        var knownTagContent = BuildKnownTagContent(localResolution, acceptedTagContent);
        var accepted = new List<TagBindingAnswer>();

        foreach (var answer in answers)
        {
            var identity = $"{answer.Group} '{answer.HostFamilyName}: {answer.HostTypeName}'";
            var key = new ElementKey(
                answer.Group,
                answer.HostFamilyName,
                answer.HostTypeName);
            if (!questions.TryGetValue(key, out var question))
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.UnaskedQuestion,
                    "No tag question was asked for this host."));
                continue;
            }

            // A declined answer names no tag and covers nothing; it is dropped silently.
            if (answer.CoveredContentTypes.Count == 0)
            {
                continue;
            }

            // A host with no pre-step bindings gets an empty set, so only the question's own
            // AlreadyCoveredForHost list can block it.
            var alreadyCovered = existingCoverage.TryGetValue(key, out var coveredSet)
                ? coveredSet
                : [];
            var displays = answer.CoveredContentTypes.ToHashSet();

            var alreadyProvided = displays.Where(contentType =>
                    alreadyCovered.Contains(contentType)
                    || question.AlreadyCoveredForHost.Contains(contentType))
                .ToList();
            // Coverage is checked before the offered tags, so ContentAlreadyCoveredOnHost outranks
            // NotAnOfferedCandidate. Duplicate content types were already merged into displays.
            if (alreadyProvided.Count > 0)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.ContentAlreadyCoveredOnHost,
                    $"{string.Join(", ", alreadyProvided)} coverage already exists on this host."));
                continue;
            }

            // Coverage is accepted only for content the question lists as needing it. Covering one
            // extra type rejects the whole answer.
            var notNeeded = displays.Where(contentType =>
                    !question.ContentNeedingCoverage.Contains(contentType))
                .ToList();
            if (notNeeded.Count > 0)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.UnsupportedContentType,
                    $"{string.Join(", ", notNeeded)} coverage was not requested for this host."));
                continue;
            }

            // The first offered tag whose family and type names both match ordinally. The group of
            // that candidate, not the answer's, sets the scope below.
            var chosenCandidate = question.CandidateTags.FirstOrDefault(candidate =>
                string.Equals(
                    candidate.TagFamilyName,
                    answer.TagFamilyName,
                    StringComparison.Ordinal)
                && string.Equals(
                    candidate.TagFamilyTypeName,
                    answer.TagFamilyTypeName,
                    StringComparison.Ordinal));
            if (chosenCandidate is null)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.NotAnOfferedCandidate,
                    $"'{answer.TagFamilyName}: {answer.TagFamilyTypeName}' is not one of the offered tags."));
                continue;
            }

            var nameKey = new TagScopeKey(
                TagCategoryScope.For(chosenCandidate.Group),
                answer.TagFamilyName!,
                answer.TagFamilyTypeName!);
            // The alternative search runs only when content is known for the chosen name in its
            // category scope.
            var compatibleAlternative = knownTagContent.TryGetValue(nameKey, out var supportedDisplays)
                ? FindPlacedAlternative(
                    question,
                    chosenCandidate,
                    displays.OrderBy(contentType => contentType).ToList(),
                    knownTagContent)
                : null;
            // Reached only when the chosen tag has never been placed and another offered tag with
            // placed instances is known to display every requested type.
            if (compatibleAlternative is not null)
            {
                rejections.Add(new AnswerRejection(
                    identity,
                    AnswerRejectionReason.NeverPlacedWithPlacedAlternative,
                    $"PLACED tag '{compatibleAlternative.TagFamilyName}: {compatibleAlternative.TagFamilyTypeName}' can provide the requested coverage with placed instances."));
                continue;
            }

            // Accepted binding answers are returned as submitted, without being copied or
            // normalised.
            accepted.Add(answer);
        }

        return accepted;
    }

    /// <summary>
    /// Existing-element coverage comes only from the deterministic pre-step. Earlier
    /// externally supplied coverage must never govern a later decision, because the
    /// external caller could otherwise make a sequence of individually rejected answers
    /// poison later verification.
    /// </summary>
    private static Dictionary<ElementKey, HashSet<ContentType>> BuildExistingCoverage(
        CascadeResolution resolution)
    {
        // Coverage is the union over all enabled bindings of a host. For example, one binding
        // covering A and another covering B give that host {A, B}.
        var existingCoverage = new Dictionary<ElementKey, HashSet<ContentType>>();
        foreach (var binding in resolution.TagBindings.Where(binding => binding.IsEnabled))
        {
            var key = new ElementKey(
                binding.Host.Group,
                binding.Host.FamilyName,
                binding.Host.TypeName);
            if (!existingCoverage.TryGetValue(key, out var coveredTypes))
            {
                existingCoverage[key] = coveredTypes = [];
            }

            foreach (var contentType in binding.CoveredContentTypes)
            {
                coveredTypes.Add(contentType);
            }
        }

        return existingCoverage;
    }

    private static TagIdentity? FindPlacedAlternative(
        TagBindingQuestion question,
        TagIdentity chosen,
        IReadOnlyList<ContentType> requested,
        IReadOnlyDictionary<TagScopeKey, HashSet<ContentType>> knownTagContent)
    {
        // A chosen tag that is already placed never triggers the alternative rule.
        if (chosen.PlacedCount > 0)
        {
            return null;
        }

        // Candidates with no known content entry are skipped. Among those that qualify, the
        // highest PlacedCount wins, for example 5 over 3, and ties fall to ordinal family name,
        // then type name.
        return question.CandidateTags
            .Where(candidate => candidate.PlacedCount > 0)
            .Where(candidate =>
            {
                var key = new TagScopeKey(
                    TagCategoryScope.For(candidate.Group),
                    candidate.TagFamilyName,
                    candidate.TagFamilyTypeName);
                return knownTagContent.TryGetValue(key, out var displays)
                    && requested.All(displays.Contains);
            })
            .OrderByDescending(candidate => candidate.PlacedCount)
            .ThenBy(candidate => candidate.TagFamilyName, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.TagFamilyTypeName, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Tag content may be discovered by the deterministic engine or answered at a
    /// rung-three boundary. Deterministic readings are used only when they agree, and
    /// they take precedence over accepted answers for the same tag.
    /// </summary>
    private static IReadOnlyDictionary<TagScopeKey, HashSet<ContentType>> BuildKnownTagContent(
        CascadeResolution resolution,
        IReadOnlyList<TagContentAnswer> acceptedTagContent)
    {
        var result = new Dictionary<TagScopeKey, HashSet<ContentType>>();

        // Decisions with no displayed content are ignored, and the remaining decisions are grouped
        // by scope and tag name.
        foreach (var readings in resolution.TagContentDecisions
            .Where(decision => decision.DisplayedContentTypes.Count > 0)
            .GroupBy(decision => new TagScopeKey(
                TagCategoryScope.For(decision.Identity.Group),
                decision.Identity.TagFamilyName,
                decision.Identity.TagFamilyTypeName)))
        {
            // Sorting makes readings that differ only in order compare equal. For example, [B, A]
            // and [A, B] agree.
            var normalizedReadings = readings
                .Select(decision =>
                    decision.DisplayedContentTypes
                        .OrderBy(contentType => contentType)
                        .ToList())
                .ToList();

            // If any reading differs, such as [A, B] against [A], the tag gets no deterministic
            // entry, which leaves room for an accepted answer to supply it below.
            if (normalizedReadings.Skip(1).All(reading =>
                    reading.SequenceEqual(normalizedReadings[0])))
            {
                result[readings.Key] = normalizedReadings[0].ToHashSet();
            }
        }

        foreach (var answer in acceptedTagContent)
        {
            // Accepted answers carry the question's group from the content pass. An answer whose
            // group is still null is skipped.
            if (answer.Group is not { } group)
                continue;

            var authoringScope = TagCategoryScope.For(group);
            var key = new TagScopeKey(
                authoringScope,
                answer.TagFamilyName,
                answer.TagFamilyTypeName);
            // TryAdd keeps any deterministic entry already present, and among several answers for
            // the same key the first one wins.
            result.TryAdd(key, answer.DisplayedContentTypes.ToHashSet());
        }

        return result;
    }

    /// <summary>
    /// Value equality over group and two ordinal string names lets these keys match questions,
    /// answers and bindings.
    /// </summary>
    private readonly record struct ElementKey(
        ElementGroup Group,
        string FamilyName,
        string TypeName);

    /// <summary>
    /// Name-only key that deliberately ignores category, so tag content questions can be narrowed
    /// per answer.
    /// </summary>
    private readonly record struct TagNameKey(
        string TagFamilyName,
        string TagFamilyTypeName);

    /// <summary>
    /// Scope holds the result of TagCategoryScope.For, so tags from groups mapped to the same scope
    /// share content entries.
    /// </summary>
    private readonly record struct TagScopeKey(
        ElementGroup Scope,
        string TagFamilyName,
        string TagFamilyTypeName);
}
