namespace Galvoto.Revit.UI;

/// <summary>A person's name and initials as shown for the signed-in account, from its email.</summary>
internal static class AccountDisplay
{
    /// <summary>"jane.doe@example.com" gives "Jane Doe".</summary>
    public static string NameFromEmail(string? email)
    {
        var parts = NameParts(email);
        return parts.Length == 0
            ? email ?? string.Empty
            : string.Join(" ", parts.Select(part => char.ToUpperInvariant(part[0]) + part.Substring(1)));
    }

    /// <summary>"jane.doe@example.com" gives "JD"; no email gives "?".</summary>
    public static string InitialsFromEmail(string? email)
    {
        var parts = NameParts(email);
        return parts.Length == 0
            ? "?"
            : string.Concat(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])));
    }

    private static string[] NameParts(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return [];
        var local = email!.Trim();
        var at = local.IndexOf('@');
        if (at >= 0) local = local.Substring(0, at);
        return local.Split(['.', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries);
    }
}
