/*
 * Turns local evidence about element types and tags into mapping decisions in three ordered
 * stages: which catalog instance each element identity is, which content types each tag displays,
 * and which tags cover which content on each resolved host element. Each stage returns decisions
 * plus residual questions for whatever local evidence could not settle. ResolveLocally runs all
 * three stages, Complete splices verified Rung 3 answers into a local resolution, and
 * RebuildBindingResidual re-runs only the binding stage against an existing resolution without
 * dropping coverage it already holds. Bindings read the element and tag-content decisions, so
 * those two must be settled before bindings are decided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galvoto.Compute.Configuration.NameMatching;

namespace Galvoto.Compute.Configuration.MappingCascade;

public sealed partial class MappingCascade : IMappingCascade
{
    /// <summary>
    /// Runs the three local stages in dependency order. The element and tag-content stages read
    /// only the evidence, but the binding stage reads both of their decision lists.
    /// </summary>
    public (CascadeResolution Resolution, CascadeResidual Residual) ResolveLocally(
        LocalEvidence evidence)
    {
        var elements = DecideElements(evidence);
        var tagContent = DecideTagContent(evidence);
        // Only hosts that the element stage gave an instance name are bound. The tag-content
        // decisions supply the name-read content that the binding stage's second pass draws on.
        var bindings = DecideBindings(elements.Decisions, tagContent.Decisions, evidence);

        var resolution = new CascadeResolution(
            elements.Decisions,
            tagContent.Decisions,
            bindings.Decisions,
            BuildNotes(elements, tagContent, bindings),
            Array.Empty<AnswerRejection>());

        var residual = new CascadeResidual(
            elements.Questions,
            tagContent.Questions,
            bindings.Questions,
            CollectReferenceExamples(elements.Decisions));

        return (resolution, residual);
    }

    /// <summary>
    /// Splices accepted answers into a resolution produced by ResolveLocally. Element and
    /// tag-content answers are applied first because binding answers look up their host and tag
    /// identities in those updated lists.
    /// </summary>
    public CascadeResolution Complete(
        CascadeResolution localResolution,
        VerifiedAnswers verifiedAnswers)
    {
        // Only rows that are still unresolved, with an unresolved disposition, take an answer.
        // Rows the catalog cannot support stay as they are.
        var elements = ApplyElementAnswers(localResolution.ElementDecisions, verifiedAnswers.AcceptedElementAnswers);
        var tagContent = ApplyTagContentAnswers(localResolution.TagContentDecisions, verifiedAnswers.AcceptedTagContentAnswers);
        // ToList hands ApplyTagBindingAnswers its own copy, because that method appends to the
        // list it receives. Without the copy, the local resolution's binding list would be
        // mutated.
        var bindings = ApplyTagBindingAnswers(localResolution.TagBindings.ToList(), elements, tagContent, verifiedAnswers.AcceptedTagBindingAnswers);

        // The note counts accepted answers per kind plus refusals. A refused answer changes
        // nothing, so its row keeps whatever state the local pass left it in.
        var notes = localResolution.Notes.Append(
            $"Rung 3 contributed {verifiedAnswers.AcceptedElementAnswers.Count} element answer(s), " +
            $"{verifiedAnswers.AcceptedTagContentAnswers.Count} tag content answer(s), and " +
            $"{verifiedAnswers.AcceptedTagBindingAnswers.Count} tag binding answer(s). " +
            $"{verifiedAnswers.Rejections.Count} answer(s) were refused and their rows remain unresolved.").ToList();

        return new CascadeResolution(
            elements,
            tagContent,
            bindings,
            notes,
            localResolution.RejectedAnswers.Concat(verifiedAnswers.Rejections).ToList());
    }

    // A tag binding's CoveredContentTypes is author work carried over between passes.
    // Re-running the child stages refines the model's flags; it must not throw that
    // work away. Any content type a prior binding already covers, for the same host
    // and tag, is withheld from the recomputed bindings — whether that covering
    // binding is itself recomputed or is one of the author's own.
    public (CascadeResolution Resolution, CascadeResidual Residual) RebuildBindingResidual(
        LocalEvidence evidence,
        CascadeResolution resolution,
        IReadOnlyList<TagBindingQuestion> alreadyAsked)
    {
        // Bindings are recomputed from the decisions already in the resolution, including any Rung
        // 3 answers spliced in by Complete. The evidence is not re-resolved first.
        var bindings = DecideBindings(resolution.ElementDecisions, resolution.TagContentDecisions, evidence);
        var mergedBindings = MergeBindingDecisions(resolution.TagBindings, bindings.Decisions);

        // Coverage is collected per host across every enabled merged binding, whatever its tag. A
        // content type covered by any enabled tag on a host is therefore not asked about again for
        // that host. Disabled bindings contribute nothing here.
        var coveredByHost = mergedBindings
            .Where(binding => binding.IsEnabled)
            .GroupBy(binding => ElementKey.From(binding.Host))
            .ToDictionary(
                group => group.Key,
                group => group.SelectMany(binding => binding.CoveredContentTypes).ToHashSet());

        // If several earlier questions share a host, only the first one is kept for the repeat
        // check below.
        var askedByHost = alreadyAsked
            .GroupBy(question => ElementKey.From(question.Host))
            .ToDictionary(group => group.Key, group => group.First());

        var questions = new List<TagBindingQuestion>();
        foreach (var question in bindings.Questions)
        {
            var hostKey = ElementKey.From(question.Host);
            // A host with no enabled binding has no dictionary entry. An empty set stands in so
            // that every requested content type counts as still remaining.
            coveredByHost.TryGetValue(hostKey, out var covered);
            covered ??= new HashSet<ContentType>();

            var remaining = question.ContentNeedingCoverage
                .Where(contentType => !covered.Contains(contentType))
                .ToList();

            // Every content type the question wanted is already covered by a merged binding, so
            // the question is dropped.
            if (remaining.Count == 0)
            {
                continue;
            }

            // The question is dropped when the earlier question for the same host asked about
            // exactly the same remaining types in the same order. This keeps an unchanged question
            // from being asked twice; a different order or a different set is asked again.
            if (askedByHost.TryGetValue(hostKey, out var earlier) &&
                earlier.ContentNeedingCoverage.SequenceEqual(remaining))
            {
                continue;
            }

            // The question is narrowed to what is still missing. The host's existing coverage is
            // added to AlreadyCoveredForHost so the reader sees what is taken care of.
            questions.Add(question with
            {
                ContentNeedingCoverage = remaining,
                AlreadyCoveredForHost = Order(question.AlreadyCoveredForHost.Concat(covered))
            });
        }

        // Only the binding residual is rebuilt; the element and tag-content question lists are
        // empty. The element and tag-content decisions pass through unchanged, and only
        // TagBindings is replaced by the merged list.
        return (
            resolution with { TagBindings = mergedBindings },
            new CascadeResidual(
                Array.Empty<ElementQuestion>(),
                Array.Empty<TagContentQuestion>(),
                questions,
                CollectReferenceExamples(resolution.ElementDecisions)));
    }

    /// <summary>
    /// Keeps every existing binding in its original order and adds only those recomputed content
    /// types that no existing binding has already claimed for the same host and tag. Example:
    /// existing H/T enabled covers [A] and the recomputed H/T covers [A, B]; only B is fresh, so
    /// the existing entry becomes [A, B]. If the existing H/T were disabled, B would instead become
    /// a new enabled binding covering only [B].
    /// </summary>
    private static IReadOnlyList<TagBindingDecision> MergeBindingDecisions(
        IReadOnlyList<TagBindingDecision> existing,
        IReadOnlyList<TagBindingDecision> recomputed)
    {
        // Claims are keyed by host, tag and content type, and the enabled flag is not part of the
        // key. A disabled existing binding therefore still withholds its content types from the
        // recomputed bindings.
        var claimed = new HashSet<(ElementKey Host, TagKey Tag, ContentType ContentType)>();
        var merged = existing.ToList();
        // Maps host, tag and enabled state to the first merged entry with that key. Fresh content
        // is added to that entry, so an enabled and a disabled binding for the same pair are never
        // combined.
        var mergeIndex = new Dictionary<(ElementKey Host, TagKey Tag, bool IsEnabled), int>();
        for (var index = 0; index < merged.Count; index++)
        {
            var binding = merged[index];
            var bindingKey = (ElementKey.From(binding.Host), TagKey.From(binding.Tag));
            var mergeKey = (bindingKey.Item1, bindingKey.Item2, binding.IsEnabled);
            if (!mergeIndex.ContainsKey(mergeKey))
            {
                mergeIndex[mergeKey] = index;
            }

            foreach (var contentType in binding.CoveredContentTypes)
            {
                claimed.Add((bindingKey.Item1, bindingKey.Item2, contentType));
            }
        }

        // HashSet.Add returns false for a triple that is already present, so this filter also
        // claims each fresh type as it goes. A type repeated in a later recomputed binding for the
        // same host and tag is not added twice.
        foreach (var binding in recomputed)
        {
            var bindingKey = (ElementKey.From(binding.Host), TagKey.From(binding.Tag));
            var fresh = binding.CoveredContentTypes
                .Where(contentType => claimed.Add((bindingKey.Item1, bindingKey.Item2, contentType)))
                .ToList();

            // A recomputed binding whose content is already fully claimed adds nothing and is not
            // appended.
            if (fresh.Count == 0)
            {
                continue;
            }

            var mergeKey = (bindingKey.Item1, bindingKey.Item2, binding.IsEnabled);
            // An entry with the same host, tag and enabled state absorbs the fresh types. The
            // combined list is re-sorted by content type.
            if (mergeIndex.TryGetValue(mergeKey, out var index))
            {
                merged[index] = merged[index] with
                {
                    CoveredContentTypes = Order(merged[index].CoveredContentTypes.Concat(fresh))
                };
            }
            else
            {
                // The index is recorded before the Add, while merged.Count still equals the
                // position the new entry will take. A later recomputed binding with the same key
                // then extends this new entry.
                mergeIndex[mergeKey] = merged.Count;
                merged.Add(binding with { CoveredContentTypes = fresh });
            }
        }

        return merged;
    }

    // --- Stage 1: elements --------------------------------------------------

    private static ElementStage DecideElements(LocalEvidence evidence)
    {
        // Identities are sorted so that decisions, questions and the per-group matcher calls come
        // out in a stable order. Identities with a deterministic fact are passed as settled and
        // are left out of name matching.
        var ordered = OrderElements(evidence.ElementIdentities);
        var deterministic = IndexDeterministicFacts(evidence.DeterministicFacts);
        var matched = RunElementNameMatching(ordered, deterministic.Keys.ToHashSet(), evidence.Vocabulary);

        var decisions = new List<ElementDecision>(ordered.Count);
        var questions = new List<ElementQuestion>();

        foreach (var identity in ordered)
        {
            var key = ElementKey.From(identity);
            var policy = PolicyFor(identity.Group);

            // A deterministic fact takes priority over any name match. In both of its branches the
            // loop moves on to the next identity without trying rung 2 or the catalog default.
            if (deterministic.TryGetValue(key, out var boundFact))
            {
                // A fact naming a valid instance for the group is taken as-is. Otherwise the row
                // is unresolved, and it is asked about only if the catalog lists valid instances
                // for the group.
                if (InstanceBehaviorRegistry.IsValidInstance(identity.Group, boundFact.InstanceName))
                {
                    decisions.Add(new ElementDecision(
                        identity,
                        boundFact.InstanceName,
                        MappingConfidence.Deterministic,
                        policy,
                        $"{boundFact.SourceProperty} states {boundFact.InstanceName}.",
                        ElementDecisionDisposition.Resolved));
                }
                else
                {
                    var rationale =
                        $"{boundFact.SourceProperty} reported '{boundFact.InstanceName}', which is not a valid {identity.Group} instance.";
                    var validNames = ValidInstanceNames(identity.Group);
                    // If the catalog has no instances for the group, the disposition is
                    // UnsupportedCatalog and no question is raised. Otherwise the row is
                    // Unresolved and the question offers every valid instance name.
                    decisions.Add(new ElementDecision(
                        identity,
                        null,
                        MappingConfidence.Unresolved,
                        policy,
                        rationale,
                        validNames.Count == 0
                            ? ElementDecisionDisposition.UnsupportedCatalog
                            : ElementDecisionDisposition.Unresolved));
                    if (validNames.Count > 0)
                    {
                        questions.Add(BuildElementQuestion(
                            identity,
                            validNames,
                            BuildElementFindings(null, [$"Rung 1 reported the unknown instance '{boundFact.InstanceName}' from {boundFact.SourceProperty}."])));
                    }
                }
                continue;
            }

            matched.TryGetValue(key, out var matchedProposal);
            // A bound or flagged name match uses its first matched instance name. The flagged
            // outcome is kept as a separate confidence so that later confidence comparisons rank
            // it below a plain name match.
            if (matchedProposal?.Outcome is NameMatchOutcome.Bound or NameMatchOutcome.BoundWithFlag)
            {
                var confidence = matchedProposal.Outcome == NameMatchOutcome.BoundWithFlag
                    ? MappingConfidence.NameMatchedWithFlag
                    : MappingConfidence.NameMatched;
                decisions.Add(new ElementDecision(
                    identity,
                    matchedProposal.MatchedInstanceNames[0],
                    confidence,
                    policy,
                    matchedProposal.Reason,
                    ElementDecisionDisposition.Resolved));
                continue;
            }

            var defaultInstance = InstanceBehaviorRegistry.GetDefaultInstanceName(identity.Group);
            // The catalog default fills in only when rung 2 produced no proposal or reported
            // NoMatch. Any other outcome that reached this point skips the default and falls
            // through to a question.
            if (defaultInstance is not null && matchedProposal?.Outcome is null or NameMatchOutcome.NoMatch)
            {
                decisions.Add(new ElementDecision(
                    identity,
                    defaultInstance,
                    MappingConfidence.CatalogDefault,
                    policy,
                    $"No name term matched, so it goes to {defaultInstance}.",
                    ElementDecisionDisposition.Resolved));
                continue;
            }

            var rungTwoReason = matchedProposal?.Reason ?? "No rung-2 proposal was produced for this identity.";
            // The question offers rung 2's own candidate names when it has any. Otherwise it
            // offers every valid instance of the group. With no candidates at all, the row is
            // marked unsupported and no question is raised.
            var candidates = matchedProposal is not null && matchedProposal.MatchedInstanceNames.Count > 0
                ? matchedProposal.MatchedInstanceNames
                : ValidInstanceNames(identity.Group);
            if (candidates.Count == 0)
            {
                decisions.Add(new ElementDecision(
                    identity,
                    null,
                    MappingConfidence.Unresolved,
                    policy,
                    rungTwoReason,
                    ElementDecisionDisposition.UnsupportedCatalog));
            }
            else
            {
                decisions.Add(new ElementDecision(
                    identity,
                    null,
                    MappingConfidence.Unresolved,
                    policy,
                    rungTwoReason,
                    ElementDecisionDisposition.Unresolved));
                questions.Add(BuildElementQuestion(
                    identity,
                    candidates,
                    BuildElementFindings(matchedProposal, [rungTwoReason])));
            }
        }

        return new ElementStage(decisions, questions);
    }

    /// <summary>
    /// Calls the element name matcher once per group, in enum order, with that group's unsettled
    /// identities. Groups whose identities are all settled make no matcher call.
    /// </summary>
    private static Dictionary<ElementKey, ElementInstanceProposal> RunElementNameMatching(
        IReadOnlyList<ElementIdentity> identities,
        HashSet<ElementKey> settled,
        NameVocabulary vocabulary)
    {
        var proposals = new Dictionary<ElementKey, ElementInstanceProposal>();
        foreach (var group in identities.Select(identity => identity.Group).Distinct().OrderBy(group => group))
        {
            var unsettled = identities
                .Where(identity => identity.Group == group && !settled.Contains(ElementKey.From(identity)))
                .ToList();
            if (unsettled.Count == 0)
            {
                continue;
            }

            var results = ElementInstanceNameMatcher.Match(
                group,
                unsettled.Select(identity => new ElementTypeName(identity.FamilyName, identity.TypeName)).ToList(),
                vocabulary);
            // Results are paired with inputs by position. The matcher is expected to return one
            // proposal per input type name, in input order.
            for (var index = 0; index < unsettled.Count; index++)
            {
                proposals[ElementKey.From(unsettled[index])] = results[index];
            }
        }

        return proposals;
    }

    private static ElementQuestion BuildElementQuestion(
        ElementIdentity identity,
        IReadOnlyList<string> candidates,
        IReadOnlyList<string> findings) =>
        new(identity, candidates, findings);

    /// <summary>
    /// Findings list the given reasons first. Rung 2's matched names are appended only when a
    /// proposal has at least one.
    /// </summary>
    private static IReadOnlyList<string> BuildElementFindings(
        ElementInstanceProposal? proposal,
        IReadOnlyList<string> reasons)
    {
        var findings = new List<string>();
        findings.AddRange(reasons);
        if (proposal is not null && proposal.MatchedInstanceNames.Count > 0)
        {
            findings.Add("Rung 2 matched: " + string.Join(", ", proposal.MatchedInstanceNames) + ".");
        }
        return findings;
    }

    // --- Stage 2: tag content -----------------------------------------------

    private static TagContentStage DecideTagContent(LocalEvidence evidence)
    {
        // Every tag identity is decided, and each is name matched regardless of any correlation it
        // has. DecideOneTagContent then prefers the correlation where one exists.
        var ordered = OrderTags(evidence.TagIdentities);
        var correlations = IndexTagCorrelations(evidence.TagCorrelations);
        var matched = RunTagNameMatching(ordered, evidence.Vocabulary);

        var decisions = new List<TagContentDecision>(ordered.Count);

        foreach (var identity in ordered)
        {
            // Content is limited to what any catalog instance of the tag's group supports. This
            // limit applies to correlated content.
            var supported = SupportedContentTypes(identity.Group);
            decisions.Add(DecideOneTagContent(identity, supported, correlations, matched));
        }

        // Collects, per element group, every content type that some decided tag already displays.
        // Questions then report this as already covered for their groups.
        var covered = new Dictionary<ElementGroup, HashSet<ContentType>>();
        foreach (var decision in decisions)
        {
            if (!covered.TryGetValue(decision.Identity.Group, out var set))
            {
                covered[decision.Identity.Group] = set = new HashSet<ContentType>();
            }

            foreach (var contentType in decision.DisplayedContentTypes)
            {
                set.Add(contentType);
            }
        }

        var questions = new List<TagContentQuestion>();
        // Unresolved tags are asked about once per surface form within a category scope. Example:
        // two unresolved identities with the same family and type names, in groups that
        // TagCategoryScope.For maps to the same scope, produce one question.
        foreach (var group in decisions
                     .Where(decision => decision.Confidence == MappingConfidence.Unresolved)
                     .GroupBy(decision => new TagScopeKey(
                         TagCategoryScope.For(decision.Identity.Group),
                         decision.Identity.TagFamilyName,
                         decision.Identity.TagFamilyTypeName)))
        {
            var supported = new HashSet<ContentType>();
            var alreadyCovered = new HashSet<ContentType>();
            foreach (var decision in group)
            {
                supported.UnionWith(SupportedContentTypes(decision.Identity.Group));
                if (covered.TryGetValue(decision.Identity.Group, out var siblingCovered))
                {
                    alreadyCovered.UnionWith(siblingCovered);
                }
            }

            // A scope whose groups support no content type is not asked about, because no answer
            // could be accepted for it.
            if (supported.Count == 0)
            {
                continue;
            }

            // The question takes its identity from the first decision in the scope group.
            // Supported and already-covered types are unions across every group in the scope, and
            // duplicate rationales are removed.
            questions.Add(new TagContentQuestion(
                group.First().Identity,
                Order(supported),
                Order(alreadyCovered),
                group
                    .Select(decision => decision.Rationale)
                    .Distinct()
                    .ToList()));
        }

        return new TagContentStage(decisions, questions);
    }

    /// <summary>
    /// The evidence order is: project correlation first, then the name-match proposal. Anything
    /// else stays unresolved with a rationale explaining why.
    /// </summary>
    private static TagContentDecision DecideOneTagContent(
        TagIdentity identity,
        HashSet<ContentType> supported,
        IReadOnlyDictionary<TagKey, TagCorrelationFact> correlations,
        IReadOnlyDictionary<TagKey, TagContentProposal> proposals)
    {
        var key = TagKey.From(identity);

        if (correlations.TryGetValue(key, out var correlation))
        {
            // Observed content is restricted to the supported set. Example: observed [X, Y] with
            // only X supported yields [X]. If nothing observed is supported, the correlation is
            // ignored and name matching decides.
            var restricted = Order(correlation.ObservedContentTypes.Where(supported.Contains).ToHashSet());
            if (restricted.Count > 0)
            {
                return new TagContentDecision(
                    identity,
                    restricted,
                    MappingConfidence.ObservedInProject,
                    $"{correlation.CorrelatedTagCount} placed tag(s) rendered {string.Join(", ", restricted)}.");
            }
        }

        proposals.TryGetValue(key, out var proposal);
        if (proposal is null)
        {
            return new TagContentDecision(
                identity,
                Array.Empty<ContentType>(),
                MappingConfidence.Unresolved,
                "No rung-2 proposal was produced for this tag.");
        }

        // An escalated proposal is unresolved and keeps the matcher's reason, so the reason
        // reaches the residual question.
        if (proposal.Outcome == NameMatchOutcome.Escalate)
        {
            return new TagContentDecision(identity, Array.Empty<ContentType>(), MappingConfidence.Unresolved, proposal.Reason);
        }

        // Only matches that bound, with or without a flag, contribute content types. These are not
        // filtered by the supported set the way correlated content is.
        var matchedTypes = proposal.Matches
            .Where(match => match.Outcome is NameMatchOutcome.Bound or NameMatchOutcome.BoundWithFlag)
            .Select(match => match.ContentType)
            .ToHashSet();

        if (matchedTypes.Count > 0)
        {
            // The confidence comes from the proposal's overall outcome, not from the individual
            // matches.
            var confidence = proposal.Outcome == NameMatchOutcome.BoundWithFlag
                ? MappingConfidence.NameMatchedWithFlag
                : MappingConfidence.NameMatched;
            return new TagContentDecision(identity, Order(matchedTypes), confidence, proposal.Reason);
        }

        // A superseded proposal counts as name matched with no content. It leaves the unresolved
        // set and is never asked about.
        if (proposal.Outcome == NameMatchOutcome.Superseded)
        {
            return new TagContentDecision(
                identity,
                Array.Empty<ContentType>(),
                MappingConfidence.NameMatched,
                proposal.Reason);
        }

        return new TagContentDecision(identity, Array.Empty<ContentType>(), MappingConfidence.Unresolved, proposal.Reason);
    }

    /// <summary>
    /// Name matches all tag identities per group, in enum order. As with elements, results are
    /// paired with inputs by position.
    /// </summary>
    private static IReadOnlyDictionary<TagKey, TagContentProposal> RunTagNameMatching(
        IReadOnlyList<TagIdentity> identities,
        NameVocabulary vocabulary)
    {
        var proposals = new Dictionary<TagKey, TagContentProposal>();
        foreach (var group in identities.Select(identity => identity.Group).Distinct().OrderBy(group => group))
        {
            var inGroup = identities.Where(identity => identity.Group == group).ToList();
            var results = TagContentNameMatcher.Match(
                group,
                inGroup.Select(identity => new TagTypeName(identity.TagFamilyName, identity.TagFamilyTypeName)).ToList(),
                vocabulary);
            for (var index = 0; index < inGroup.Count; index++)
            {
                proposals[TagKey.From(inGroup[index])] = results[index];
            }
        }

        return proposals;
    }

    // --- Stage 3: bindings --------------------------------------------------

    private static BindingStage DecideBindings(
        IReadOnlyList<ElementDecision> elementDecisions,
        IReadOnlyList<TagContentDecision> tagContentDecisions,
        LocalEvidence evidence)
    {
        var decisions = new List<TagBindingDecision>();
        var questions = new List<TagBindingQuestion>();

        // Tag identities are indexed by group to offer binding candidates, tag-content decisions
        // by group to supply name-read content, and placement usages by exact host key for
        // observed evidence.
        var identitiesByGroup = evidence.TagIdentities
            .GroupBy(identity => identity.Group)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<TagIdentity>)OrderTags(group.ToList()));
        var contentByGroup = tagContentDecisions
            .GroupBy(decision => decision.Identity.Group)
            .ToDictionary(group => group.Key, group => (IReadOnlyList<TagContentDecision>)group.ToList());
        var observedByHost = evidence.TagHostUsages
            .GroupBy(usage => ElementKey.From(usage.Host))
            .ToDictionary(group => group.Key, group => (IReadOnlyList<TagHostUsageFact>)group.ToList());

        // Hosts without an instance name are skipped, because their required content comes from
        // the host's instance.
        foreach (var host in elementDecisions.Where(decision => decision.InstanceName is not null))
        {
            var hostKey = ElementKey.From(host.Identity);
            observedByHost.TryGetValue(hostKey, out var observed);
            contentByGroup.TryGetValue(host.Identity.Group, out var knownContent);
            var (bindings, questionable, covered) = BindOneHost(
                host,
                observed ?? Array.Empty<TagHostUsageFact>(),
                knownContent ?? Array.Empty<TagContentDecision>(),
                evidence.Vocabulary);

            decisions.AddRange(bindings);

            // Hosts whose required content is fully covered, or that require nothing, raise no
            // question.
            if (questionable.Count == 0)
            {
                continue;
            }

            identitiesByGroup.TryGetValue(host.Identity.Group, out var groupTags);
            var candidates = BindingCandidatesForHost(
                host,
                groupTags ?? Array.Empty<TagIdentity>(),
                knownContent ?? Array.Empty<TagContentDecision>(),
                evidence.Vocabulary);
            // When no tag in the host's group is a plausible candidate, the missing content is
            // left without a question.
            if (candidates.Count == 0)
            {
                continue;
            }

            var contentByTag = (knownContent ?? Array.Empty<TagContentDecision>())
                .ToDictionary(decision => TagKey.From(decision.Identity));

            questions.Add(new TagBindingQuestion(
                host.Identity,
                questionable,
                candidates,
                covered,
                new[]
                {
                    $"Host resolved to {host.InstanceName} at {host.Confidence}. " +
                    $"No observed placement or unambiguous name-readable tag covers {string.Join(", ", questionable)}."
                })
            {
                // Each candidate carries its tag-content reading and confidence. A candidate with
                // no content decision is shown as unresolved with no content types.
                CandidateEvidence = candidates
                    .Select(candidate => contentByTag.TryGetValue(TagKey.From(candidate), out var content)
                        ? new TagBindingCandidateEvidence(candidate, content.DisplayedContentTypes, content.Confidence)
                        : new TagBindingCandidateEvidence(candidate, Array.Empty<ContentType>(), MappingConfidence.Unresolved))
                    .ToList()
            });
        }

        return new BindingStage(decisions, questions);
    }

    private static (IReadOnlyList<TagBindingDecision> Decisions, IReadOnlyList<ContentType> Questionable, IReadOnlyList<ContentType> Covered)
        BindOneHost(
            ElementDecision host,
            IReadOnlyList<TagHostUsageFact> observed,
            IReadOnlyList<TagContentDecision> knownContent,
            NameVocabulary vocabulary)
    {
        // Required content is what the host's instance supports for pressurized flow. An instance
        // that supports nothing yields no bindings, no questions and no coverage.
        var required = Order(InstanceBehaviorRegistry.GetSupportedContentTypes(
            host.Identity.Group,
            host.InstanceName!,
            PipeFlow.Pressurized));
        if (required.Count == 0)
        {
            return (Array.Empty<TagBindingDecision>(), Array.Empty<ContentType>(), Array.Empty<ContentType>());
        }

        var covered = new HashSet<ContentType>();

        var byObserved = new Dictionary<TagKey, (TagHostUsageFact Usage, List<ContentType> Types)>();
        // Pass one covers each required type from observed placements on this host. covered is
        // still empty when this pass starts, so the filter takes every required type.
        foreach (var contentType in required.Where(contentType => !covered.Contains(contentType)))
        {
            var eligible = observed
                .Where(usage => usage.Host.Group == host.Identity.Group && usage.ObservedContentTypes.Contains(contentType))
                .OrderByDescending(usage => usage.PlacedCount)
                .ThenBy(usage => usage.Tag.TagFamilyName, StringComparer.Ordinal)
                .ThenBy(usage => usage.Tag.TagFamilyTypeName, StringComparer.Ordinal)
                .ToList();
            if (eligible.Count == 0)
            {
                continue;
            }

            // The most-placed usage wins only if no other usage ties its placed count. Example:
            // counts 7 and 3 give the first tag the type; counts 5 and 5 leave the type for pass
            // two.
            var strongestCount = eligible[0].PlacedCount;
            var singleStrongest = eligible.Where(candidate => candidate.PlacedCount == strongestCount).ToList();
            if (singleStrongest.Count != 1)
            {
                continue;
            }

            var usage = singleStrongest[0];
            var key = TagKey.From(usage.Tag);
            if (!byObserved.TryGetValue(key, out var bucket))
            {
                byObserved[key] = bucket = (usage, new List<ContentType>());
            }
            bucket.Types.Add(contentType);
            covered.Add(contentType);
        }

        // Pass two covers the remaining types from tags whose content was established without the
        // model and whose name reading fits this host's instance.
        var byHeading = new Dictionary<TagKey, (TagIdentity Tag, MappingConfidence Confidence, List<ContentType> Types, string Rationale)>();
        foreach (var contentType in required.Where(contentType => !covered.Contains(contentType)))
        {
            var eligible = knownContent
                .Where(decision =>
                    IsEstablishedWithoutModel(decision.Confidence) &&
                    decision.DisplayedContentTypes.Contains(contentType) &&
                    NameReadingContentAppliesToHost(decision.Identity, contentType, host, vocabulary))
                .OrderByDescending(decision => decision.Identity.PlacedCount)
                .ThenBy(decision => decision.Identity.TagFamilyName, StringComparer.Ordinal)
                .ThenBy(decision => decision.Identity.TagFamilyTypeName, StringComparer.Ordinal)
                .ToList();
            if (eligible.Count == 0)
            {
                continue;
            }

            TagIdentity chosen;
            MappingConfidence chosenConfidence;
            string rationale;
            // Eligible tags are sorted by placed count, highest first, so a zero at the head means
            // none of them is placed. Placed tags need a unique top count. Unplaced tags need to
            // be the only eligible tag.
            if (eligible[0].Identity.PlacedCount > 0)
            {
                var strongestCount = eligible[0].Identity.PlacedCount;
                var singleStrongest = eligible.Where(candidate => candidate.Identity.PlacedCount == strongestCount).ToList();
                if (singleStrongest.Count != 1)
                {
                    continue;
                }

                chosen = singleStrongest[0].Identity;
                chosenConfidence = singleStrongest[0].Confidence;
                rationale = "The most-placed tag known to display " +
                            $"{contentType} on {host.Identity.Group} ({chosen.PlacedCount} placed).";
            }
            else
            {
                if (eligible.Count != 1)
                {
                    continue;
                }

                chosen = eligible[0].Identity;
                chosenConfidence = eligible[0].Confidence;
                rationale = $"The only tag known to display {contentType} on {host.Identity.Group}.";
            }

            var key = TagKey.From(chosen);
            // If the chosen tag already has an observed binding, the type joins that binding and
            // takes its observed confidence. A new name-read binding keeps the confidence and
            // rationale of the first type that created it.
            if (byObserved.TryGetValue(key, out var observedBucket))
            {
                observedBucket.Types.Add(contentType);
                covered.Add(contentType);
            }
            else
            {
                if (!byHeading.TryGetValue(key, out var bucket))
                {
                    byHeading[key] = bucket = (chosen, chosenConfidence, new List<ContentType>(), rationale);
                }
                bucket.Types.Add(contentType);
                covered.Add(contentType);
            }
        }

        var decisions = new List<TagBindingDecision>();
        // Observed bindings come first and are sorted by tag names. Each binding's confidence is
        // the weaker of the host's and ObservedInProject, so a catalog-default host keeps
        // CatalogDefault.
        decisions.AddRange(byObserved
            .OrderBy(entry => entry.Key.TagFamilyName, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.TagFamilyTypeName, StringComparer.Ordinal)
            .Select(entry => new TagBindingDecision(
                host.Identity,
                entry.Value.Usage.Tag,
                Order(entry.Value.Types),
                true,
                Weaker(host.Confidence, MappingConfidence.ObservedInProject),
                $"{entry.Value.Usage.PlacedCount} placed tag(s) of this type were observed on the exact host selector.")));
        // Name-read bindings follow. Each is capped by the weaker of the host's confidence and the
        // tag reading's confidence.
        decisions.AddRange(byHeading
            .OrderBy(entry => entry.Key.TagFamilyName, StringComparer.Ordinal)
            .ThenBy(entry => entry.Key.TagFamilyTypeName, StringComparer.Ordinal)
            .Select(entry => new TagBindingDecision(
                host.Identity,
                entry.Value.Tag,
                Order(entry.Value.Types),
                true,
                Weaker(host.Confidence, entry.Value.Confidence),
                entry.Value.Rationale)));

        // Questionable types keep their required order. Covered types are sorted and returned so
        // the question can show what is already handled.
        return (
            decisions,
            required.Where(contentType => !covered.Contains(contentType)).ToList(),
            Order(covered));
    }

    /// <summary>
    /// Model-proposed, catalog-default and unresolved readings are not in this list, so those
    /// readings never bind a tag on their own.
    /// </summary>
    private static bool IsEstablishedWithoutModel(MappingConfidence confidence) =>
        confidence is MappingConfidence.Deterministic or MappingConfidence.ObservedInProject or
            MappingConfidence.NameMatched or MappingConfidence.NameMatchedWithFlag;

    /// <summary>
    /// Offers every group tag whose reading is missing, empty or not established without the model.
    /// A tag with an established reading is offered only if at least one of its content types reads
    /// as applying to this host.
    /// </summary>
    private static IReadOnlyList<TagIdentity> BindingCandidatesForHost(
        ElementDecision host,
        IReadOnlyList<TagIdentity> groupTags,
        IReadOnlyList<TagContentDecision> knownContent,
        NameVocabulary vocabulary)
    {
        var contentByTag = knownContent.ToDictionary(decision => TagKey.From(decision.Identity));
        return groupTags
            .Where(tag =>
            {
                if (!contentByTag.TryGetValue(TagKey.From(tag), out var content) ||
                    content.DisplayedContentTypes.Count == 0 ||
                    !IsEstablishedWithoutModel(content.Confidence))
                {
                    return true;
                }

                return content.DisplayedContentTypes.Any(
                    contentType => NameReadingContentAppliesToHost(tag, contentType, host, vocabulary));
            })
            .ToList();
    }

    /// <summary>
    /// Decides whether reading a tag's name as showing contentType fits the host's instance. Only
    /// vocabulary entries for the same content type, in the host's group or in no group, take part.
    /// </summary>
    private static bool NameReadingContentAppliesToHost(
        TagIdentity tag,
        ContentType contentType,
        ElementDecision host,
        NameVocabulary vocabulary)
    {
        var readings = vocabulary.ContentTerms
            .Where(entry => entry.ContentType == contentType && (entry.Group is null || entry.Group == host.Identity.Group))
            .ToList();

        var universalTerms = readings
            .Where(entry => entry.InstanceName is null)
            .SelectMany(entry => entry.Terms)
            .ToList();
        // A match on a term that belongs to no instance fits every host.
        if (TagNameMatchesTerms(tag, universalTerms))
        {
            return true;
        }

        var perInstanceNames = readings
            .Where(entry => entry.InstanceName is not null && TagNameMatchesTerms(tag, entry.Terms))
            .Select(entry => entry.InstanceName!)
            .ToHashSet(StringComparer.Ordinal);
        // If no instance-specific term matches the tag name, nothing ties the tag to another
        // instance, so it fits.
        if (perInstanceNames.Count == 0)
        {
            return true;
        }

        // Otherwise the host must be one of the matched instances. Example: the tag matches only a
        // term listed for instance P, and the host resolved to Q, so the tag does not fit.
        return host.InstanceName is not null && perInstanceNames.Contains(host.InstanceName);
    }

    /// <summary>
    /// An empty term list never matches, so the matcher is not called on it.
    /// </summary>
    private static bool TagNameMatchesTerms(TagIdentity tag, IReadOnlyList<string> terms)
    {
        if (terms.Count == 0)
        {
            return false;
        }

        // All terms share a single label, 0, so any non-empty match result counts. Family name and
        // type name are tokenized and checked separately.
        var labels = new (int, IReadOnlyList<string>)[] { (0, terms) };
        return TermMatcher.Match(NameTokenizer.Tokenize(tag.TagFamilyName), labels).Count > 0 ||
               TermMatcher.Match(NameTokenizer.Tokenize(tag.TagFamilyTypeName), labels).Count > 0;
    }

    // --- Rung 3 splice ------------------------------------------------------

    private static IReadOnlyList<ElementDecision> ApplyElementAnswers(
        IReadOnlyList<ElementDecision> decisions,
        IReadOnlyList<ElementAnswer> answers)
    {
        // Answers without an instance name are dropped. For duplicate keys the first answer wins.
        var byKey = answers
            .Where(answer => answer.InstanceName is not null)
            .GroupBy(answer => new ElementKey(answer.Group, answer.FamilyName, answer.TypeName))
            .ToDictionary(group => group.Key, group => group.First());

        return decisions.Select(decision =>
        {
            // Rows that are already resolved, or marked unsupported by the catalog, are returned
            // untouched.
            if (decision.Confidence != MappingConfidence.Unresolved ||
                decision.Disposition != ElementDecisionDisposition.Unresolved)
            {
                return decision;
            }

            if (!byKey.TryGetValue(ElementKey.From(decision.Identity), out var answer))
            {
                return decision;
            }

            // The answer sets the instance and rationale, marks the row model-proposed and
            // resolved, and keeps the row's identity and policy.
            return decision with
            {
                InstanceName = answer.InstanceName,
                Confidence = MappingConfidence.ModelProposed,
                Rationale = answer.Rationale,
                Disposition = ElementDecisionDisposition.Resolved
            };
        }).ToList();
    }

    /// <summary>
    /// Appends to and returns the list passed in. Answers are not checked against existing
    /// bindings, so an answer can duplicate coverage that local bindings already provide.
    /// </summary>
    private static IReadOnlyList<TagBindingDecision> ApplyTagBindingAnswers(
        List<TagBindingDecision> bindings,
        IReadOnlyList<ElementDecision> elements,
        IReadOnlyList<TagContentDecision> tagContent,
        IReadOnlyList<TagBindingAnswer> answers)
    {
        // Each accepted answer adds one enabled binding on the host it names. The tag identity is
        // the tag-content row of that name in the host's category scope, when there is one.
        foreach (var answer in answers)
        {
            // Answers missing either tag name, or covering no content type, add nothing.
            if (answer.TagFamilyName is null || answer.TagFamilyTypeName is null || answer.CoveredContentTypes.Count == 0)
                continue;

            // The host is the first element decision with the answer's group and names, whether or
            // not that decision resolved. An answer naming no known host is skipped.
            var host = elements.FirstOrDefault(decision =>
                decision.Identity.Group == answer.Group
                && decision.Identity.FamilyName == answer.HostFamilyName
                && decision.Identity.TypeName == answer.HostTypeName);
            if (host is null)
                continue;

            // When no tag-content row has these names in a compatible category scope, a new
            // TagIdentity is built from the answer's group and tag names, with 0 as its last
            // argument.
            var tag = tagContent
                .Select(decision => decision.Identity)
                .FirstOrDefault(identity =>
                    identity.TagFamilyName == answer.TagFamilyName
                    && identity.TagFamilyTypeName == answer.TagFamilyTypeName
                    && TagCategoryScope.Matches(answer.Group, identity.Group))
                ?? new TagIdentity(answer.Group, answer.TagFamilyName, answer.TagFamilyTypeName, 0);
            // Covered types are de-duplicated and sorted. Every spliced binding is enabled and
            // model-proposed.
            bindings.Add(new TagBindingDecision(
                host.Identity,
                tag,
                Order(answer.CoveredContentTypes.Distinct()),
                true,
                MappingConfidence.ModelProposed,
                answer.Rationale));
        }

        return bindings;
    }

    private static IReadOnlyList<TagContentDecision> ApplyTagContentAnswers(
        IReadOnlyList<TagContentDecision> decisions,
        IReadOnlyList<TagContentAnswer> answers)
    {
        // A question covers every identity sharing a surface form, and so does
        // its answer. Only identities whose category the answer names are
        // spliced; an answer that names none of them is left alone rather than
        // spread across every category at once.
        var answersByName = answers
            .Where(answer => answer.DisplayedContentTypes.Count > 0)
            .GroupBy(answer => new TagNameKey(answer.TagFamilyName, answer.TagFamilyTypeName))
            .ToDictionary(group => group.Key, group => group.ToList());

        return decisions.Select(decision =>
        {
            // Only unresolved rows take answers. Established readings are never overwritten by the
            // model.
            if (decision.Confidence != MappingConfidence.Unresolved)
            {
                return decision;
            }

            var key = new TagNameKey(decision.Identity.TagFamilyName, decision.Identity.TagFamilyTypeName);
            if (!answersByName.TryGetValue(key, out var forName))
            {
                return decision;
            }

            // Answers scoped to this row's category come first. Unscoped answers are considered
            // only when no scoped answer exists.
            var scoped = forName
                .Where(answer => answer.Group is not null && TagCategoryScope.Matches(answer.Group.Value, decision.Identity.Group))
                .ToList();
            var applicable = scoped.Count > 0
                ? scoped
                : forName
                    .Where(answer => answer.Group is null)
                    .ToList();

            // Counts how many category scopes the surface form occurs in across all decisions,
            // resolved or not. An unscoped answer is accepted only when that count is exactly one.
            var claimedScopes = decisions
                .Where(candidate => candidate.Identity.TagFamilyName == key.TagFamilyName &&
                                    candidate.Identity.TagFamilyTypeName == key.TagFamilyTypeName)
                .Select(candidate => TagCategoryScope.For(candidate.Identity.Group))
                .Distinct()
                .Count();

            // Example: a surface form in two scopes with only unscoped answers gives null. The row
            // stays unresolved and its rationale records the refusal.
            var chosen = scoped.Count > 0
                ? scoped
                : applicable.Count > 0 && claimedScopes == 1
                    ? applicable
                    : null;
            if (chosen is null)
            {
                return decision with
                {
                    Rationale = "The answer did not identify one compatible tag category, so it was not accepted."
                };
            }

            var readings = chosen
                .Select(answer => Order(answer.DisplayedContentTypes.ToHashSet()))
                .ToList();

            // Every identity sharing a surface form is covered by this answer,
            // so a disagreement between categories cannot be settled here —
            // one of the readings belongs to an identity it does not describe.
            if (readings.Skip(1).Any(reading => !reading.SequenceEqual(readings[0])))
            {
                return decision with
                {
                    Rationale = "Multiple model answers read this tag differently, so no reading was accepted."
                };
            }

            // An answer may concern a category that displays less than it
            // assigns. Only what the identity can display is taken.
            var supported = SupportedContentTypes(decision.Identity.Group);
            // Only the first chosen answer's types are used after the agreement check, restricted
            // to what the row's group supports. If none are supported, the row is returned exactly
            // as it was.
            var displayed = Order(chosen[0].DisplayedContentTypes.Where(supported.Contains).ToHashSet());
            if (displayed.Count == 0)
            {
                return decision;
            }

            return decision with
            {
                DisplayedContentTypes = displayed,
                Confidence = MappingConfidence.ModelProposed,
                Rationale = chosen[0].Rationale
            };
        }).ToList();
    }

    // --- Helpers ------------------------------------------------------------

    private readonly record struct ElementKey(ElementGroup Group, string FamilyName, string TypeName)
    {
        /// <summary>
        /// Identifies an element by group and both names. Deterministic facts, name matches and
        /// placement usages are joined on this key.
        /// </summary>
        public static ElementKey From(ElementIdentity identity) => new(identity.Group, identity.FamilyName, identity.TypeName);
    }

    /// <summary>
    /// Includes the group, so tags with the same names in different groups remain distinct keys.
    /// </summary>
    private readonly record struct TagKey(ElementGroup Group, string TagFamilyName, string TagFamilyTypeName)
    {
        public static TagKey From(TagIdentity identity) =>
            new(identity.Group, identity.TagFamilyName, identity.TagFamilyTypeName);
    }

    // Identifies one residual question: a surface form and the category scope
    // it is asked in.
    private readonly record struct TagScopeKey(ElementGroup Scope, string TagFamilyName, string TagFamilyTypeName);

    /// <summary>
    /// Leaves out the group, so answers are matched to every identity with the same surface form
    /// before scope filtering.
    /// </summary>
    private readonly record struct TagNameKey(string TagFamilyName, string TagFamilyTypeName);

    /// <summary>
    /// Each stage record pairs the decisions from local evidence with the questions left for Rung
    /// 3.
    /// </summary>
    private sealed record ElementStage(IReadOnlyList<ElementDecision> Decisions, IReadOnlyList<ElementQuestion> Questions);

    private sealed record TagContentStage(IReadOnlyList<TagContentDecision> Decisions, IReadOnlyList<TagContentQuestion> Questions);

    private sealed record BindingStage(IReadOnlyList<TagBindingDecision> Decisions, IReadOnlyList<TagBindingQuestion> Questions);

    /// <summary>
    /// Air terminals are the only policy-unverified group, which keeps them out of reference
    /// examples.
    /// </summary>
    private static PolicyStatus PolicyFor(ElementGroup group) =>
        group switch
        {
            ElementGroup.AirTerminal => PolicyStatus.PolicyUnverified,
            _ => PolicyStatus.NotPolicySensitive
        };

    /// <summary>
    /// Flagged matches, catalog defaults and model proposals are not reference examples.
    /// Policy-unverified rows are also excluded.
    /// </summary>
    private static IReadOnlyList<ElementDecision> CollectReferenceExamples(IReadOnlyList<ElementDecision> decisions) =>
        decisions
            .Where(decision => decision.Confidence is MappingConfidence.Deterministic or MappingConfidence.NameMatched)
            .Where(decision => decision.Policy != PolicyStatus.PolicyUnverified)
            .ToList();

    /// <summary>
    /// The element line counts only deterministic, name-matched and unresolved rows, so flagged and
    /// catalog-default rows appear only in the total.
    /// </summary>
    private static IReadOnlyList<string> BuildNotes(ElementStage elements, TagContentStage tagContent, BindingStage bindings)
    {
        var elementCounts = elements.Decisions.GroupBy(decision => decision.Confidence).ToDictionary(group => group.Key, group => group.Count());
        return new[]
        {
            $"Elements: {elements.Decisions.Count} identities — {CountOf(elementCounts, MappingConfidence.Deterministic)} deterministic, " +
            $"{CountOf(elementCounts, MappingConfidence.NameMatched)} name matched, {CountOf(elementCounts, MappingConfidence.Unresolved)} unresolved, " +
            $"including {elements.Decisions.Count(decision => decision.Disposition == ElementDecisionDisposition.UnsupportedCatalog)} unsupported by the catalog.",
            $"Tags: {tagContent.Decisions.Count} identities — {tagContent.Decisions.Count(decision => decision.Confidence == MappingConfidence.ObservedInProject)} observed in project, " +
            $"{tagContent.Decisions.Count(decision => decision.Confidence == MappingConfidence.NameMatched)} name matched, " +
            $"{tagContent.Decisions.Count(decision => decision.Confidence == MappingConfidence.Unresolved)} unresolved.",
            $"Bindings: {bindings.Decisions.Count} host-to-tag attachments; {bindings.Questions.Count} host(s) still missing coverage.",
            $"Residual: {elements.Questions.Count} element question(s), {tagContent.Questions.Count} tag content question(s), {bindings.Questions.Count} tag binding question(s).",
            "Rows needing review include inferred air-terminal decisions: physical form and tagging policy are the same field today."
        };
    }

    /// <summary>
    /// A fact is indexed only when every fact for the identity names the same instance, compared
    /// ordinally. Conflicting facts leave the identity to name matching.
    /// </summary>
    private static IReadOnlyDictionary<ElementKey, DeterministicElementFact> IndexDeterministicFacts(IReadOnlyList<DeterministicElementFact> facts)
    {
        var index = new Dictionary<ElementKey, DeterministicElementFact>();
        foreach (var group in facts.GroupBy(fact => ElementKey.From(fact.Identity)))
        {
            var settingsForIdentity = group.GroupBy(fact => fact.InstanceName, StringComparer.Ordinal).ToList();
            if (settingsForIdentity.Count != 1)
            {
                continue;
            }

            // Among agreeing facts, the one with the ordinally smallest source property is kept
            // for the rationale. Example: properties B and A both naming X keep A's fact.
            index[group.Key] = settingsForIdentity[0].OrderBy(fact => fact.SourceProperty, StringComparer.Ordinal).First();
        }

        return index;
    }

    /// <summary>
    /// Correlations for a tag are indexed only when all of them agree on both the observed set and
    /// the correlated count. Otherwise the tag falls through to name matching.
    /// </summary>
    private static IReadOnlyDictionary<TagKey, TagCorrelationFact> IndexTagCorrelations(IReadOnlyList<TagCorrelationFact> correlations)
    {
        var index = new Dictionary<TagKey, TagCorrelationFact>();
        foreach (var group in correlations.GroupBy(correlation => TagKey.From(correlation.Identity)))
        {
            // Observed types are sorted and joined so that order and repeats within a correlation
            // do not make two readings look different.
            var distinct = group.GroupBy(correlation => new
            {
                Observed = string.Join(",", Order(correlation.ObservedContentTypes.ToHashSet())),
                correlation.CorrelatedTagCount
            }).ToList();
            if (distinct.Count == 1)
            {
                index[group.Key] = distinct[0].First();
            }
        }

        return index;
    }

    /// <summary>
    /// Returns distinct instance names sorted ordinally, so question candidates are stable between
    /// runs.
    /// </summary>
    private static IReadOnlyList<string> ValidInstanceNames(ElementGroup group) =>
        InstanceBehaviorRegistry.GetDefinitions(group)
            .Select(definition => definition.InstanceName)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(instanceName => instanceName, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Unions the content types of all catalog definitions in the group, so a tag counts as able to
    /// display anything any instance supports.
    /// </summary>
    private static HashSet<ContentType> SupportedContentTypes(ElementGroup group)
    {
        var result = new HashSet<ContentType>();
        foreach (var definition in InstanceBehaviorRegistry.GetDefinitions(group))
        {
            foreach (var contentType in definition.SupportedContentTypes)
            {
                result.Add(contentType);
            }
        }

        return result;
    }

    /// <summary>
    /// Sorts by group enum value, then ordinal family and type names, giving a culture-independent
    /// order.
    /// </summary>
    private static List<ElementIdentity> OrderElements(IReadOnlyList<ElementIdentity> identities) =>
        identities.OrderBy(identity => identity.Group).ThenBy(identity => identity.FamilyName, StringComparer.Ordinal)
            .ThenBy(identity => identity.TypeName, StringComparer.Ordinal).ToList();

    private static List<TagIdentity> OrderTags(IReadOnlyList<TagIdentity> identities) =>
        identities.OrderBy(identity => identity.Group).ThenBy(identity => identity.TagFamilyName, StringComparer.Ordinal)
            .ThenBy(identity => identity.TagFamilyTypeName, StringComparer.Ordinal).ToList();

    private static int CountOf(IReadOnlyDictionary<MappingConfidence, int> counts, MappingConfidence confidence) =>
        counts.TryGetValue(confidence, out var value) ? value : 0;

    /// <summary>
    /// Sorts by enum value without removing duplicates. Callers that need distinct values build a
    /// set first.
    /// </summary>
    private static IReadOnlyList<ContentType> Order(IEnumerable<ContentType> contentTypes) =>
        contentTypes.OrderBy(contentType => contentType).ToList();

    /// <summary>
    /// A lower rank means stronger evidence. Any value not listed, Unresolved among them, ranks
    /// weakest at 7.
    /// </summary>
    private static int ConfidenceRank(MappingConfidence confidence) =>
        confidence switch
        {
            MappingConfidence.UserAccepted => 0,
            MappingConfidence.Deterministic => 1,
            MappingConfidence.ObservedInProject => 2,
            MappingConfidence.NameMatched => 3,
            MappingConfidence.NameMatchedWithFlag => 4,
            MappingConfidence.CatalogDefault => 5,
            MappingConfidence.ModelProposed => 6,
            _ => 7
        };

    /// <summary>
    /// Returns the weaker of the two confidences, and on a tie returns left. Example: NameMatched
    /// (3) and ObservedInProject (2) give NameMatched.
    /// </summary>
    private static MappingConfidence Weaker(MappingConfidence left, MappingConfidence right) =>
        ConfidenceRank(left) >= ConfidenceRank(right) ? left : right;
}
