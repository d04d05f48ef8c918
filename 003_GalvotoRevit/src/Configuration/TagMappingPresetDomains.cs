namespace Galvoto.Revit.Configuration;

/// <summary>
/// The on-disk spelling of the preset domains.
/// </summary>
/// <remarks>
/// Reading is tolerant: an absent or unrecognised "Domain" value reads as HVAC, so files
/// written without that member behave exactly as if the preset were HVAC.
/// </remarks>
internal static class TagMappingPresetDomains
{
    public const string HvacJson = "HVAC";
    public const string PipingJson = "Piping";

    public static TagMappingPresetDomain ParseOrHvac(string? value)
    {
        // The match ignores case, so "piping" reads as Piping. Anything else, including null,
        // reads as HVAC.
        return string.Equals(value, PipingJson, StringComparison.OrdinalIgnoreCase)
            ? TagMappingPresetDomain.Piping
            : TagMappingPresetDomain.HVAC;
    }

    public static string ToJson(TagMappingPresetDomain domain)
    {
        // Relies on the enum member names matching HvacJson and PipingJson.
        return domain.ToString();
    }

    /// <summary>
    /// True when <paramref name="value"/> is not exactly one of the on-disk domain spellings.
    /// </summary>
    public static bool NeedsStamp(string? value)
    {
        // This check is ordinal and case-sensitive, unlike ParseOrHvac: "piping" parses as Piping
        // yet still needs a stamp.
        return !string.Equals(value, HvacJson, StringComparison.Ordinal)
               && !string.Equals(value, PipingJson, StringComparison.Ordinal);
    }
}
