namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// Splits a name into lower-case word tokens: at every character that is not a letter or digit,
/// between a lower-case letter and an upper-case one, and between letters and digits. So
/// "M_DuctSize-W/H" gives "m", "duct", "size", "w", "h", and "4Way" gives "4", "way".
/// </summary>
public static class NameTokenizer
{
    public static IReadOnlyList<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text))
            return tokens;

        var current = new System.Text.StringBuilder();
        char previous = '\0';
        foreach (var c in text)
        {
            if (!char.IsLetterOrDigit(c))
            {
                Flush();
                previous = '\0';
                continue;
            }

            if (current.Length > 0
                && ((char.IsLower(previous) && char.IsUpper(c))
                    || (char.IsLetter(previous) && char.IsDigit(c))
                    || (char.IsDigit(previous) && char.IsLetter(c))))
                Flush();

            current.Append(char.ToLowerInvariant(c));
            previous = c;
        }

        Flush();
        return tokens;

        void Flush()
        {
            if (current.Length == 0)
                return;
            tokens.Add(current.ToString());
            current.Clear();
        }
    }
}
