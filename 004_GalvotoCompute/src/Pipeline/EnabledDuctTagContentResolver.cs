/*
 * Resolves, for each duct, the enabled tag content types and their settings from the compiled
 * mapping index. Results are cached by group, family and type, so each combination is resolved
 * once, and each duct gets a copy carrying its own ElementId. A duct whose combination has no
 * mapping gets a diagnostic and no eligibility entry. The resolved settings fold atomic trigger
 * settings over default frequencies, and sameContent records which content types share a physical
 * tag binding.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline;

public sealed class EnabledDuctTagContentResolver : IEnabledDuctTagContentResolver
{
    public DuctTagContentResolution Resolve(
        IReadOnlyList<NormalizedDuct> ducts,
        RuntimeGalvotoSettings config)
    {
        Guard.ThrowIfNull(ducts);
        Guard.ThrowIfNull(config);
        // The index must be compiled before resolution; without it nothing can be looked up, so
        // this is treated as a hard error rather than a diagnostic.
        if (config.MappingIndex is null)
        {
            throw new InvalidOperationException("Cannot resolve duct tag content without a compiled mapping index.");
        }

        var diagnostics = new List<DuctTagEmissionDiagnostic>();
        var eligibilityByElement = new Dictionary<ElementKey, DuctTagContentEligibility>();
        var eligibilityByFamilyType = new Dictionary<(ElementGroup Group, string Family, string Type), DuctTagContentEligibility>();

        foreach (var duct in ducts)
        {
            var familyType = (duct.Group, duct.FamilyName, duct.TypeName);
            if (!eligibilityByFamilyType.TryGetValue(familyType, out var eligibility))
            {
                var mapping = ResolveMapping(config.MappingIndex, familyType);
                if (mapping is null)
                {
                    diagnostics.Add(new DuctTagEmissionDiagnostic
                    {
                        Code = "MissingDuctMapping",
                        Message = $"No duct tag mapping found for {duct.Group} '{duct.FamilyName}' / '{duct.TypeName}'.",
                        ElementId = duct.ElementId
                    });
                    // The miss is not cached, so every duct of an unmapped family and type repeats
                    // the lookup and adds its own diagnostic.
                    continue;
                }

                // Enabled content is available atomic content that duct runs support and that at
                // least one enabled binding covers; with available {A, B} and one enabled binding
                // covering {A, C}, only A is enabled.
                var enabledBindings = mapping.PhysicalTagBindings.Values.Where(
                    binding => binding.IsEnabled).ToList();
                var enabledCoverage = enabledBindings.SelectMany(
                    binding => binding.CoveredContentTypes).ToHashSet();
                var enabledContent = mapping.AvailableAtomicContent.Where(
                        DuctTagEmissionPolicy.IsDuctRunSupportedContent)
                    .Where(enabledCoverage.Contains)
                    .ToHashSet();
                var settings = new Dictionary<ContentType, ResolvedDuctTagContentSettings>();
                foreach (var contentType in enabledContent)
                {
                    // The return value is ignored: a missing entry leaves atomicSettings null, so
                    // frequency falls back to the default and both length settings become null.
                    mapping.AtomicTriggerSettings.TryGetValue(
                        contentType, out var atomicSettings
                    );
                    var frequency = atomicSettings?.Frequency
                                    ?? DuctTagEmissionPolicy.DefaultFrequency(
                                        contentType
                                    );
                    if (frequency < 0)
                    {
                        throw new InvalidOperationException(
                            $"Duct tag frequency for {contentType} cannot be negative."
                        );
                    }
                    // The diagnostic carries no ElementId and is raised once per family and type,
                    // because it sits inside the cache-miss branch; the value itself is dropped
                    // below.
                    if (contentType != ContentType.Length
                        && atomicSettings?.DefaultLengthToSkipMm.HasValue == true)
                    {
                        diagnostics.Add(
                            new DuctTagEmissionDiagnostic
                            {
                                Code = "IgnoredDefaultLengthForNonLengthContent",
                                Message = $"Default length skip is only valid for Length, but was configured for {contentType}."
                            }
                        );
                    }

                    settings[contentType] = new ResolvedDuctTagContentSettings
                    {
                        MinimumDuctLengthMm = atomicSettings?.MinimumDuctLengthMm,
                        Frequency = frequency,
                        DefaultLengthToSkipMm = contentType == ContentType.Length
                            ? atomicSettings?.DefaultLengthToSkipMm
                            : null
                    };
                }

                // For each enabled type, this is the union of enabled types covered by any enabled
                // binding that covers it, itself included: bindings {A, B} and {B, C} give A→{A,
                // B}, B→{A, B, C} and C→{B, C}.
                var sameContent = enabledContent.ToDictionary(
                    contentType => contentType,
                    contentType => ReadOnlySetHelper.Create(
                        enabledBindings
                            .Where(binding => binding.CoveredContentTypes.Contains(contentType))
                            .SelectMany(binding => binding.CoveredContentTypes)
                            .Where(enabledContent.Contains)
                            .ToHashSet()));

                eligibility = new DuctTagContentEligibility
                {
                    ElementId = duct.ElementId,
                    EnabledContentTypes = ReadOnlySetHelper.Create(enabledContent),
                    SettingsByContentType = settings,
                    SameTagContentByContentType = sameContent
                };
                // The cached record keeps the first duct's ElementId; the copy below replaces it
                // for each element, while the settings dictionaries stay shared by reference.
                eligibilityByFamilyType[familyType] = eligibility;
            }

            // A repeated ElementId in the input overwrites the earlier entry.
            eligibilityByElement[duct.ElementId] = eligibility with { ElementId = duct.ElementId };
        }

        return new DuctTagContentResolution
        {
            EligibilityByElementId = eligibilityByElement,
            Diagnostics = diagnostics
        };
    }

    /// <summary>
    /// Turns the try-style lookup into a nullable result, so a miss returns null.
    /// </summary>
    private static ResolvedMapping? ResolveMapping(
        IReadOnlyDictionary<(ElementGroup Group, string Family, string Type), ResolvedMapping> mappingIndex,
        (ElementGroup Group, string Family, string Type) key)
        => MappingIndexLookup.TryResolveElementMapping(
            mappingIndex,
            key.Group,
            key.Family,
            key.Type,
            out var mapping)
            ? mapping
            : null;
}
