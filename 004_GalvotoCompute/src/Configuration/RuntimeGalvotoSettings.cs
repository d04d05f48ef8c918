/*
 * Bundles the resolved mapping index, trigger rules and saved tag mapping with five loaded
 * settings profiles. Each profile sits next to an optional load-error string. Any profile left
 * unset at initialization keeps a built-in static default.
 */
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Configuration;

public sealed record RuntimeGalvotoSettings(
        IReadOnlyDictionary<(ElementGroup Group, string? Family, string? Type), ResolvedMapping> MappingIndex,
        IReadOnlyList<ITriggerRule> TriggerRules,
        TagMappingConfiguration? SavedTagMapping)
{
    /// <summary>
    /// Evaluated on every read rather than stored. It is null whenever SavedTagMapping is null, and
    /// otherwise is whatever AutoTagCopy.From returns for it.
    /// </summary>
    public TagMappingConfiguration? AutoTagMapping =>
        SavedTagMapping is null ? null : AutoTagCopy.From(SavedTagMapping);

    /// <summary>
    /// Paired with SavedTagMapping in the same way each LoadError string below is paired with the
    /// profile just above it.
    /// </summary>
    public ConfigurationFileFailure? TagMappingFailure { get; init; }
    public GlobalGalvotoSettings GlobalSettings { get; init; } = new();
    public string? GlobalSettingsLoadError { get; init; }
    public TagOrientationProfile TagOrientation { get; init; } = TagOrientationProfile.AllDefault;
    public string? TagOrientationLoadError { get; init; }
    public DuctInsideLayoutProfile DuctInsideLayout { get; init; } = DuctInsideLayoutProfile.Default1;
    public string? DuctInsideLayoutLoadError { get; init; }
    public DuctTagRulesProfile DuctTagRules { get; init; } = DuctTagRulesProfile.GalvotoDefault;
    public string? DuctTagRulesLoadError { get; init; }
    public SecondaryGroupLayoutProfile SecondaryGroupLayout { get; init; } = SecondaryGroupLayoutProfile.Default1;
    public string? SecondaryGroupLayoutLoadError { get; init; }
}
