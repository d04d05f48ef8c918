namespace Galvoto.Revit.UI.ConfigEditor;

/// <summary>
/// Case-insensitive subsequence match used by list filters.
/// </summary>
internal static class FuzzyMatch
{
    public const int MinimumSearchLength = 3;

    public static bool ContainsFuzzy(string? target, string search)
    {
        var searchIndex = 0;
        foreach (var c in target!)
        {
            if (char.ToLowerInvariant(c) != char.ToLowerInvariant(search[searchIndex]))
            {
                continue;
            }

            searchIndex++;
            if (searchIndex == search.Length) return true;
        }
        return false;
    }
}
