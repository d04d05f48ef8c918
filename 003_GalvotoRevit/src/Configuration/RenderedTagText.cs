namespace Galvoto.Revit.Configuration;

/// <summary>
/// Output-quality classifier helpers (VK-RYC-018). Normalize rendered
/// tag text and answer 'exact / substring / none' for a candidate string.
/// </summary>
internal static class RenderedTagText
{
    /// <summary>
    /// Split into lines, trim, and strip empty lines and the <c>?</c>
    /// missing-value placeholder.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? textNodeValues)
    {
        if (textNodeValues is null)
        {
            return Array.Empty<string>();
        }

        // Input values are split on CR and LF, then each line is trimmed. A line is dropped if it
        // is empty or is exactly "?". For example, ["A\r\nB", " ? ", "A?"] gives "A", "B", "A?".
        return textNodeValues
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .SelectMany(static value => value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
            .Select(static value => value.Trim())
            .Where(static value => value.Length > 0 && value != "?")
            .ToArray();
    }

    /// <summary>
    /// Joined text of the normalized values. Returns <c>null</c> when no
    /// rendered text is available. Newlines join multiple rendered values.
    /// </summary>
    public static string? Join(IEnumerable<string>? textNodeValues)
    {
        IReadOnlyList<string> normalized = Normalize(textNodeValues);
        // For example, ["A\r\nB", "?"] joins to "A\nB".
        return normalized.Count == 0 ? null : string.Join("\n", normalized);
    }

    /// <summary>
    /// Case-sensitive exact match against the normalized values.
    /// </summary>
    public static bool ContainsExact(
        IReadOnlyList<string> renderedValues,
        string candidate)
    {
        // Whole lines are compared. Rendered values are trimmed, so a candidate with leading or
        // trailing spaces never matches.
        return renderedValues.Contains(candidate, StringComparer.Ordinal);
    }

    /// <summary>
    /// Case-sensitive substring match. Only candidates of at least 2
    /// characters are accepted so a 1-char token (e.g. <c>.</c>) does not
    /// blanket-match unrelated output.
    /// </summary>
    public static bool ContainsSubstring(
        IReadOnlyList<string> renderedValues,
        string candidate)
    {
        // Length counts UTF-16 code units.
        if (candidate.Length < 2)
        {
            return false;
        }

        return renderedValues.Any(value => value.Contains(candidate, StringComparison.Ordinal));
    }
}
