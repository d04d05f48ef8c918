using System.Text.RegularExpressions;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Type names of fabrication parts. The pack names a fabrication type "CID {cid} · {family}"
/// (optionally followed by " · {discriminator}"); older configurations named it "CID {cid}" only,
/// the legacy spelling.
/// </summary>
public static class FabricationTypeNames
{
    private const string Separator = " · ";

    private static readonly Regex Pattern = new(@"^(CID \d+)(?: · (.+))?$", RegexOptions.CultureInvariant);

    public static bool IsFabricationGroup(ElementGroup group) =>
        group is ElementGroup.FabricationDuct or ElementGroup.FabricationDuctFitting or ElementGroup.FabricationDuctAccessory;

    public static bool IsFabricationTypeName(string name) => TryParse(name, out _, out _);

    public static bool IsLegacyFabricationTypeName(string name) => TryParse(name, out _, out var profile) && profile is null;

    /// <summary>The legacy spelling ("CID 42") of a current fabrication type name, or null for any other name.</summary>
    public static string? TryGetLegacyFabricationTypeName(string name) =>
        TryParse(name, out var product, out var profile) && profile is not null ? product : null;

    /// <summary>The item name, the family part after the CID, or null when the name carries none.</summary>
    public static string? TryGetItemName(string name)
    {
        if (!TryParse(name, out _, out var profile) || profile is null)
            return null;
        var end = profile.IndexOf(Separator, StringComparison.Ordinal);
        return end < 0 ? profile : profile.Substring(0, end);
    }

    /// <summary>Splits a fabrication type name into its CID part and the rest (null for the legacy spelling).</summary>
    public static bool TryParse(string name, out string? product, out string? profile)
    {
        product = null;
        profile = null;
        if (string.IsNullOrEmpty(name))
            return false;

        var match = Pattern.Match(name);
        if (!match.Success)
            return false;

        product = match.Groups[1].Value;
        profile = match.Groups[2].Success ? match.Groups[2].Value : null;
        return true;
    }
}
