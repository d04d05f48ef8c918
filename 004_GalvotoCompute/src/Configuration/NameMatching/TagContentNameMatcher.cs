using System.Collections.Concurrent;

namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// Matches one element group's tag types to the content they name. Proposal is algorithmic: a
/// tag's family and type names are matched against the vocabulary terms of the content types
/// the group's instances support.
///
/// A match is the name phrase, not the token: a term only counts when its whole run of words
/// occurs together in the name.
///
/// Every decision resolves to an outcome and carries its reasoning, so an engineer can see why
/// a tag is missing rather than inferring it from an absence.
/// </summary>
public static class TagContentNameMatcher
{
    /// <summary>
    /// Resolves every tag in one group against the vocabulary the group's instances declare
    /// support for.
    /// </summary>
    public static IReadOnlyList<TagContentProposal> Match(
        ElementGroup group,
        IReadOnlyList<TagTypeName> tagTypes,
        NameVocabulary vocabulary)
    {
        if (tagTypes.Count == 0)
        {
            return [];
        }

        var supported = GetSupportedContentTypes(group);
        // Entries with a null Group apply to every group, and entries scoped to another group are
        // dropped. Only content types some instance of this group supports stay in play.
        var candidates = vocabulary.ContentTerms
            .Where(entry => supported.Contains(entry.ContentType)
                && (entry.Group is null || entry.Group == group))
            .Select(entry => (entry.ContentType, entry.Terms))
            .ToList();
        if (candidates.Count == 0)
        {
            // The group declares no supported content types, so no tag can ever mean anything.
            // Every tag is a no-match rather than being dropped.
            return tagTypes.Select(tag => new TagContentProposal(
                    group,
                    tag.FamilyName,
                    tag.TypeName,
                    [],
                    NameMatchOutcome.NoMatch,
                    $"{group} instances declare no supported content types, so no tag can bind."))
                .ToList();
        }

        // Every tag resolves on its own first, independent of how many tags the group holds.
        var matchedByTag = tagTypes.Select(tag => MatchSingleTag(tag, candidates)).ToList();

        // Then contention is settled once, across all tags at the same time, so the outcome does
        // not depend on the order this group's tags arrive in.
        var decisions = ResolveContention(tagTypes, matchedByTag);

        // decisions is index-aligned with tagTypes, so each tag picks up its own settled matches
        // by position.
        return tagTypes
            .Select((tag, index) => BuildProposal(group, tag, decisions[index]))
            .ToList();
    }

    /// <summary>
    /// Resolves one tag on its own, before contention across tags is considered. Both of a
    /// tag's name parts may indicate content, so the two are matched and combined here and
    /// compete together rather than one naming and the other qualifying.
    /// </summary>
    private static IReadOnlyList<ContentType> MatchSingleTag(
        TagTypeName tag,
        IReadOnlyList<(ContentType ContentType, IReadOnlyList<string> Terms)> candidates)
    {
        // The same content type found in both the family and the type name counts once. Sorting
        // gives the set a stable order for DescribeSet and for the matches list.
        var familyMatches = TermMatcher.Match(NameTokenizer.Tokenize(tag.FamilyName), candidates);
        var typeMatches = TermMatcher.Match(NameTokenizer.Tokenize(tag.TypeName), candidates);
        return familyMatches
            .Concat(typeMatches)
            .Select(match => match.Candidate)
            .Distinct()
            .OrderBy(contentType => contentType)
            .ToList();
    }

    /// <summary>
    /// Settles every contested content type exactly once, across all tags at the same time, so
    /// contention resolves identically regardless of tag order. An uncontested type binds with
    /// no further comparison.
    /// </summary>
    private static List<List<TagContentMatch>> ResolveContention(
        IReadOnlyList<TagTypeName> tagTypes,
        IReadOnlyList<IReadOnlyList<ContentType>> matchedByTag)
    {
        // There is one list per tag, aligned by index. A tag that claims nothing keeps an empty
        // list, which BuildProposal reports as NoMatch.
        var matchesByTag = tagTypes.Select(_ => new List<TagContentMatch>()).ToList();
        var allContentTypes = matchedByTag.SelectMany(matches => matches).Distinct().OrderBy(ct => ct);

        foreach (var contentType in allContentTypes)
        {
            // Candidate ordering for "chosen" is independent of the raw tag order: family name,
            // then type name, ordinal.
            var claimants = Enumerable.Range(0, tagTypes.Count)
                .Where(index => matchedByTag[index].Contains(contentType))
                .ToList();
            // There is always at least one claimant, because every content type here came from
            // some tag's own matches.
            if (claimants.Count == 1)
            {
                matchesByTag[claimants[0]].Add(new TagContentMatch(
                    contentType,
                    NameMatchOutcome.Bound,
                    "Only tag in this group whose name indicates this content."));
                continue;
            }

            // Tags whose name indicates this same content type and which carry the same content
            // set are interchangeable.
            if (claimants.Select(index => DescribeSet(matchedByTag[index])).Distinct(StringComparer.Ordinal).Count() == 1)
            {
                // Interchangeable means the whole matched sets are equal, not just this type. If A
                // indicates {X, Y} and B indicates {X}, both escalate on X, while Y, claimed only
                // by A, binds to A.
                var chosen = claimants
                    .OrderBy(index => tagTypes[index].FamilyName, StringComparer.Ordinal)
                    .ThenBy(index => tagTypes[index].TypeName, StringComparer.Ordinal)
                    .First();
                foreach (var index in claimants)
                {
                    // The chosen tag is flagged rather than plainly bound, because a choice among
                    // equals was made for it.
                    matchesByTag[index].Add(index == chosen
                        ? new TagContentMatch(
                            contentType,
                            NameMatchOutcome.BoundWithFlag,
                            $"Chosen from {claimants.Count} interchangeable tags: {DescribeTags(tagTypes, claimants)}.")
                        : new TagContentMatch(
                            contentType,
                            NameMatchOutcome.Superseded,
                            $"Interchangeable with '{tagTypes[chosen].FamilyName}: {tagTypes[chosen].TypeName}', which was chosen."));
                }
                continue;
            }

            // Two tags naming the same content but carrying different content are genuinely in
            // conflict, so nothing binds this contested content type and the pair is surfaced
            // for the engineer's decision.
            foreach (var index in claimants)
            {
                // Every claimant escalates and none binds, so this content type stays unassigned
                // until the engineer decides.
                matchesByTag[index].Add(new TagContentMatch(
                    contentType,
                    NameMatchOutcome.Escalate,
                    $"{claimants.Count} tags indicate this content and they do not carry the same content set."));
            }
        }

        return matchesByTag;
    }

    /// <summary>
    /// Folds the settled content matches into this tag's outcome rolled up from which matches
    /// it holds, reporting what resolved and what escalated.
    /// </summary>
    private static TagContentProposal BuildProposal(
        ElementGroup group,
        TagTypeName tag,
        IReadOnlyList<TagContentMatch> matches)
    {
        if (matches.Count == 0)
        {
            return new TagContentProposal(
                group,
                tag.FamilyName,
                tag.TypeName,
                matches,
                NameMatchOutcome.NoMatch,
                "No vocabulary term matched this tag name.");
        }

        // Only Bound and BoundWithFlag count as resolved. Superseded and Escalate matches are
        // excluded.
        var resolved = matches.Count(match =>
            match.Outcome is NameMatchOutcome.Bound or NameMatchOutcome.BoundWithFlag);
        // The order of these checks sets precedence: Escalate, then all-superseded, then
        // BoundWithFlag, then Bound. One contested type escalates the whole tag, even if others
        // resolved.
        if (matches.Any(match => match.Outcome == NameMatchOutcome.Escalate))
        {
            return new TagContentProposal(
                group,
                tag.FamilyName,
                tag.TypeName,
                matches,
                NameMatchOutcome.Escalate,
                $"{resolved} content type(s) resolved; at least one is contested by another tag.");
        }

        // With no Escalate and nothing resolved, every match here is Superseded.
        if (resolved == 0)
        {
            return new TagContentProposal(
                group,
                tag.FamilyName,
                tag.TypeName,
                matches,
                NameMatchOutcome.Superseded,
                "Every content type this tag indicates is already covered by an interchangeable tag.");
        }

        // A single flagged match flags the whole tag.
        if (matches.Any(match => match.Outcome == NameMatchOutcome.BoundWithFlag))
        {
            return new TagContentProposal(
                group,
                tag.FamilyName,
                tag.TypeName,
                matches,
                NameMatchOutcome.BoundWithFlag,
                $"{resolved} content type(s) resolved, at least one chosen from interchangeable tags.");
        }

        return new TagContentProposal(
            group,
            tag.FamilyName,
            tag.TypeName,
            matches,
            NameMatchOutcome.Bound,
            $"{resolved} content type(s) resolved unambiguously.");
    }

    /// <summary>
    /// The set of content types any of the group's instances declares support for.
    /// </summary>
    private static HashSet<ContentType> GetSupportedContentTypes(ElementGroup group)
    {
        // This is the union over all instance definitions. The HashSet collapses types declared by
        // more than one definition.
        var supported = new HashSet<ContentType>();
        foreach (var definition in InstanceBehaviorRegistry.GetDefinitions(group))
        {
            foreach (var contentType in definition.SupportedContentTypes)
            {
                supported.Add(contentType);
            }
        }

        return supported;
    }

    /// <summary>
    /// This builds an order-insensitive comparison key: [B, A] and [A, B] both give "A|B".
    /// </summary>
    private static string DescribeSet(IReadOnlyList<ContentType> contentTypes)
        => string.Join("|", contentTypes.OrderBy(contentType => contentType));

    /// <summary>
    /// This uses the same ordinal family-then-type order as the choice, so the listed tags read the
    /// same whatever the input order.
    /// </summary>
    private static string DescribeTags(IReadOnlyList<TagTypeName> tagTypes, IReadOnlyList<int> indices)
        => string.Join(", ", indices
            .OrderBy(index => tagTypes[index].FamilyName, StringComparer.Ordinal)
            .ThenBy(index => tagTypes[index].TypeName, StringComparer.Ordinal)
            .Select(index => $"'{tagTypes[index].FamilyName}: {tagTypes[index].TypeName}'"));
}
