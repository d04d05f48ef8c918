using System.Collections.Concurrent;

namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// One term's contiguous run of matched tokens inside a name.
/// </summary>
internal sealed record TermMatch<TCandidate>(
    TCandidate Candidate,
    string Term,
    int TokenCount);

/// <summary>
/// Finds which candidate terms occur as a contiguous run inside a tokenized name. A term matches
/// only if its whole token run occurs together and in order, so one word present for another
/// never counts and the order of other words does not matter.
/// </summary>
internal static class TermMatcher
{
    /// <summary>
    /// Returns every matched term across all candidates, except that a term fully covered by a
    /// longer match on the same name is dropped. Coverage is judged by offset and token count.
    /// <para>
    /// The longest run of real tokens at one position is one indication of one type, so a term
    /// nested inside a longer match on the same name is a sub-phrase rather than a second
    /// indication, and reading it as one manufactures conflict between tags that are not in
    /// conflict. <c>beam</c> inside <c>support beam</c> in
    /// <c>Analyzed Structural Support Beam</c> is such a case.
    /// </para>
    /// </summary>
    public static IReadOnlyList<TermMatch<TCandidate>> Match<TCandidate>(
        IReadOnlyList<string> nameTokens,
        IReadOnlyList<(TCandidate Candidate, IReadOnlyList<string> Terms)> candidates)
    {
        // An empty name has no run for any term to match.
        if (nameTokens.Count == 0)
        {
            return [];
        }

        var hits = new List<(TCandidate Candidate, string Term, int Offset, int Length)>();
        foreach (var (candidate, terms) in candidates)
        {
            foreach (var term in terms)
            {
                var termTokens = TokenCache.GetOrAdd(term, static value => NameTokenizer.Tokenize(value));
                // An empty token run would match at every offset, including one past the end, so
                // such terms are skipped.
                if (termTokens.Count == 0)
                {
                    continue;
                }

                // Every offset is tried, so a term occurring twice in a name yields two hits. The
                // bound keeps MatchesAt in range, and a term longer than the name never matches.
                for (var offset = 0; offset + termTokens.Count <= nameTokens.Count; offset++)
                {
                    if (MatchesAt(nameTokens, termTokens, offset))
                    {
                        hits.Add((candidate, term, offset, termTokens.Count));
                    }
                }
            }
        }

        if (hits.Count == 0)
        {
            return [];
        }

        // Coverage is checked across all candidates, not within one. A candidate whose only hits
        // sit inside another candidate's longer run drops out entirely. Only a strictly longer run
        // covers, so equal-length hits on the same span all survive.
        var maximal = hits
            .Where(hit => !hits.Any(other =>
                other.Length > hit.Length
                && other.Offset <= hit.Offset
                && other.Offset + other.Length >= hit.Offset + hit.Length))
            .ToList()
            // One match per candidate: its longest term, ties broken by the term, ordinal.
            .GroupBy(hit => hit.Candidate)
            .Select(group => group
                .OrderByDescending(hit => hit.Length)
                .ThenBy(hit => hit.Term, StringComparer.Ordinal)
                .First())
            .Select(hit => new TermMatch<TCandidate>(hit.Candidate, hit.Term, hit.Length))
            .ToList();

        // Longest phrase first, so the match that names an instance is reported before a bare
        // word the same name also contains, and a candidate that matched two phrasings collapses
        // to its most specific one.
        return maximal
            .OrderByDescending(match => match.TokenCount)
            .ThenBy(match => match.Term, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Tokenization of a vocabulary term depends only on the term, and the matcher runs per tag
    /// name, so it is memoized. Only the tokens of a term are cached; the matching result itself
    /// is still computed fresh for every name. The cache is bounded by the set of distinct terms.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<string>> TokenCache =
        new(StringComparer.Ordinal);

    private static bool MatchesAt(IReadOnlyList<string> nameTokens, IReadOnlyList<string> termTokens, int start)
    {
        for (var index = 0; index < termTokens.Count; index++)
        {
            // Ordinal comparison works because name and term both pass through
            // NameTokenizer.Tokenize, so any normalization it applies is shared.
            if (!string.Equals(nameTokens[start + index], termTokens[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
