/*
 * Finds candidate names that equal a given name once surrounding whitespace is trimmed from both,
 * but are not identical to it.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

/// <summary>Finds loaded names that differ only by surrounding whitespace from mapped names.</summary>
internal static class WhitespaceVariantNames {
    /// <summary>
    /// Returns null for a blank name or when nothing matches. Otherwise it returns the distinct
    /// variants in ordinal order, so for name "Tag", candidate " Tag" is returned while "Tag"
    /// itself is excluded.
    /// </summary>
    public static IReadOnlyList<string>? Find(string name, IEnumerable<string> candidates) {
        string trimmed = name.Trim();
        if (trimmed.Length == 0) {
            return null;
        }

        string[] variants = candidates
            .Where(candidate =>
                !string.Equals(candidate, name, StringComparison.Ordinal) &&
                string.Equals(candidate.Trim(), trimmed, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(candidate => candidate, StringComparer.Ordinal)
            .ToArray();
        return variants.Length == 0 ? null : variants;
    }
}
