using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// Static helpers for matching an element's type name and family name to an element instance.
/// </summary>
public static class ElementInstanceNameMatcher
{
    /// <summary>
    /// Attempts to match the specified element names to their instances.
    /// </summary>
    /// <param name="group">The element group the names belong to.</param>
    /// <param name="elementTypes">The element names to match, one per schedule row.</param>
    /// <param name="vocabulary">The name-matching vocabulary to use.</param>
    /// <returns>A collection containing the matched element instances.</returns>
    public static IReadOnlyList<ElementInstanceProposal> Match(
        ElementGroup group,
        IReadOnlyList<ElementTypeName> elementTypes,
        NameVocabulary vocabulary)
    {
        // An empty input returns before any candidates are built.
        if (elementTypes.Count == 0)
        {
            return [];
        }

        var candidates = BuildCandidates(group, vocabulary);

        // Each row still gets its own proposal, so the output stays aligned with the input rows.
        if (candidates.Count == 0)
        {
            // There is nothing to match against - report NoMatch rather than guessing.
            return elementTypes
                .Select(element => new ElementInstanceProposal(
                    group,
                    element.FamilyName,
                    element.TypeName,
                    [],
                    NameMatchOutcome.NoMatch,
                    $"No instance vocabulary is defined for {group}."))
                .ToList();
        }

        return elementTypes
            .Select(element => MatchSingle(group, element, candidates))
            .ToList();
    }

    /// <summary>
    /// Terms whose instance the registry rejects for this group are dropped. A group that has
    /// vocabulary entries can therefore still end up with no candidates.
    /// </summary>
    internal static IReadOnlyList<(string InstanceName, IReadOnlyList<string> Terms)> BuildCandidates(
        ElementGroup group,
        NameVocabulary vocabulary)
    {
        // Only instances that are valid for this group.
        return vocabulary.InstanceTerms
            .Where(entry => entry.Group == group)
            .Where(entry => InstanceBehaviorRegistry.IsValidInstance(group, entry.InstanceName))
            .Select(entry => (entry.InstanceName, entry.Terms))
            .ToList();
    }

    internal static ElementInstanceProposal MatchSingle(
        ElementGroup group,
        ElementTypeName element,
        IReadOnlyList<(string InstanceName, IReadOnlyList<string> Terms)> candidates)
    {
        // Type name first, then family name.
        (string Label, string Text)[] sources =
        [
            ("type name", element.TypeName),
            ("family name", element.FamilyName),
        ];

        var matches = new List<TermMatch<string>>();
        // This label is used only when some source matched. With no matches the outcome is
        // NoMatch, which does not mention it.
        string matchedOn = sources[0].Label;

        foreach ((string label, string text) in sources)
        {
            IReadOnlyList<TermMatch<string>> sourceMatches = TermMatcher.Match(
                NameTokenizer.Tokenize(text),
                candidates);
            if (sourceMatches.Count == 0)
            {
                continue;
            }

            // Several terms naming the same instance still count as one instance, so "radius bend"
            // and "radius elbow" together bind rather than escalate.
            int distinctInstances = sourceMatches.Select(match => match.Candidate).Distinct(StringComparer.Ordinal).Count();

            if (distinctInstances == 1)
            {
                // One source gave one answer - several terms matching the same
                // instance are aliases, not a conflict.
                matches = sourceMatches.ToList();
                matchedOn = label;
                break;
            }

            // Otherwise keep the first source's matches as a fallback in case no
            // other source resolves the instance unambiguously.
            if (matches.Count == 0)
            {
                // An ambiguous type-name result is kept only as a fallback. A later source that
                // names exactly one instance replaces it, so an unambiguous family name wins over
                // an ambiguous type name.
                matches = sourceMatches.ToList();
                matchedOn = label;
            }
        }

        // Ordinal ordering keeps the instance list and the escalation message the same whatever
        // order the vocabulary lists its terms in.
        var distinct = matches.Select(match => match.Candidate).Distinct(StringComparer.Ordinal)
            .OrderBy(instanceName => instanceName, StringComparer.Ordinal)
            .ToList();

        return distinct.Count switch
        {
            0 => new ElementInstanceProposal(
                group,
                element.FamilyName,
                element.TypeName,
                distinct,
                NameMatchOutcome.NoMatch,
                "No vocabulary term matched the description, type name, or family name."),
            1 => new ElementInstanceProposal(
                group,
                element.FamilyName,
                element.TypeName,
                distinct,
                NameMatchOutcome.Bound,
                $"Matched '{matches[0].Term}' in the {matchedOn}."),
            _ => new ElementInstanceProposal(
                group,
                element.FamilyName,
                element.TypeName,
                distinct,
                NameMatchOutcome.Escalate,
                $"The {matchedOn} indicates {distinct.Count} different instances: {string.Join(", ", distinct)}."),
        };
    }
}
