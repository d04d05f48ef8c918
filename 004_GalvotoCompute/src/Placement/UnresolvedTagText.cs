using System.Text.Json;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Decides whether a placed tag's exported text is unresolved: either no
/// exported text carries any content, or some line of it is nothing but a
/// bare "?" placeholder. Kept as a pure, directly testable predicate.
/// </summary>
public static class UnresolvedTagText
{
    /// <summary>
    /// Returns true when the placement should be dropped because its
    /// exported text never resolved to a real value.
    /// </summary>
    /// <param name="exportedTextValues">
    /// Every text string that would otherwise land in the placed tag, as
    /// one flat sequence; null or whitespace entries carry no content.
    /// </param>
    /// <param name="allowIncompleteTag">
    /// True exempts the placement from the unresolved check.
    /// </param>
    public static bool ShouldSuppress(
        IReadOnlyList<string> exportedTextValues,
        bool allowIncompleteTag)
    {
        // The exemption is checked first, so even empty text is kept when it applies.
        if (allowIncompleteTag)
        {
            return false;
        }

        // A text with any content counts as a property value; a line that is
        // only "?" marks a value that did not resolve.
        var hasAnyProperty = false;
        foreach (var text in exportedTextValues)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            hasAnyProperty = true;
            // CR and LF are both line breaks, and empty entries are dropped. For example,
            // "DN100\r\n ? " splits into "DN100" and " ? ", and the second is a placeholder.
            foreach (var token in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Trim() == "?")
                {
                    // One placeholder line suppresses the tag, whatever the other texts hold.
                    return true;
                }
            }
        }

        // An empty list, or one with only null or whitespace entries, is suppressed.
        return !hasAnyProperty;
    }
}
