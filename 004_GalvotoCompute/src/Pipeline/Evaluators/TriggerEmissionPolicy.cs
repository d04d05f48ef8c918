/*
 * Decides whether a built-in trigger item is emitted for an element, and why not when it isn't. A
 * length is read from the element for the given content type, and a minimum length plus an
 * optional default length to skip are resolved from the configured mapping index. The length is
 * then tested first against the default-length skip, which applies only to Length, and then
 * against the minimum. The explanation method re-runs the same evaluation, so its reasons follow
 * the same order as the decision.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Pipeline.Evaluators;

/// <summary>
/// Single source of truth for whether a built-in trigger item is emitted for an element.
/// Shared by the preview adapter (computes the item list) and the emitter (computes totals)
/// so both apply byte-identical eligibility — the invariant the preview's accuracy rests on.
/// Applies minLength / defaultLengthToSkip / mapping wildcard / per-typeName override
/// identically for preview and emission.
/// </summary>
internal static class TriggerEmissionPolicy
{
    /// <summary>
    /// Result of one evaluation; besides the verdict it carries the measured length, the resolved
    /// thresholds and a label for how the mapping was found, so callers can report why.
    /// </summary>
    internal readonly record struct TriggerEmissionDecision(
        bool CanEmit,
        double? LengthMm,
        double MinimumLengthMm,
        double? DefaultLengthToSkipMm,
        string MappingMatch);

    private readonly record struct MinimumLengthResolution(
        double MinimumLengthMm,
        double? DefaultLengthToSkipMm,
        string MappingMatch);

    /// <summary>
    /// Lengths within 1 mm of the default length to skip count as equal to it; with a skip value of
    /// 1000, a length of 1000.8 is dropped but 1001.5 is not.
    /// </summary>
    private const double DefaultLengthSkipToleranceMm = 1.0;

    public static TriggerEmissionDecision Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config)
        => Evaluate(element, null, config);

    /// <summary>
    /// A null content type means the element as a whole; for a fitting, the length is then its
    /// first non-null value among top extension, bottom extension and throat.
    /// </summary>
    public static TriggerEmissionDecision Evaluate(
        NormalizedElement element,
        ContentType? contentType,
        RuntimeGalvotoSettings config)
    {
        var lengthMm = TryGetLengthMm(element, contentType);
        // Without a length, no mapping lookup is done and the minimum is reported as 0.
        if (lengthMm is null)
        {
            // No length signal. Extension items without a measured extension
            // are treated as an explicit "do not emit".
            var noLengthCheck = contentType is ContentType.TopExtension or
                ContentType.BottomExtension;
            return new TriggerEmissionDecision(
                CanEmit: !noLengthCheck,
                LengthMm: null,
                MinimumLengthMm: 0,
                DefaultLengthToSkipMm: null,
                MappingMatch: noLengthCheck ? "MissingLength" : "NoLengthCheck");
        }

        // The mapping is consulted only once a length exists.
        var resolution = ResolveMinimumLengthMm(element, contentType, config);
        return new TriggerEmissionDecision(
            CanEmit: CanEmitForResolvedSettings(lengthMm.Value, resolution, contentType),
            LengthMm: lengthMm.Value,
            MinimumLengthMm: resolution.MinimumLengthMm,
            DefaultLengthToSkipMm: resolution.DefaultLengthToSkipMm,
            MappingMatch: resolution.MappingMatch);
    }

    /// <summary>
    /// Returns null when the item is emitted, otherwise a readable reason that checks the
    /// default-length skip before the minimum length, as the decision does.
    /// </summary>
    public static string? ExplainDrop(
        NormalizedElement element,
        ContentType? contentType,
        RuntimeGalvotoSettings config)
    {
        var decision = Evaluate(element, contentType, config);
        if (decision.CanEmit)
            return null;

        if (decision.LengthMm is null)
        {
            var noLengthCheck = contentType is ContentType.TopExtension or
                ContentType.BottomExtension;
            return noLengthCheck
                ? $"missingLength: {contentType} has no measured length → drop"
                : null;
        }

        var lengthMm = decision.LengthMm!.Value;
        // Same test as in CanEmitForResolvedSettings; any drop that is not this skip is put down
        // to the minimum length.
        if (contentType == ContentType.Length
            && decision.DefaultLengthToSkipMm is not null
            && Math.Abs(lengthMm - decision.DefaultLengthToSkipMm.Value) <= DefaultLengthSkipToleranceMm)
        {
            return $"defaultLengthToSkip: {lengthMm:F2} ≈ {decision.DefaultLengthToSkipMm.Value:F2} → drop";
        }

        return $"minLength: {lengthMm:F2} <= {decision.MinimumLengthMm:F2} (match={decision.MappingMatch}) → drop";
    }

    public static bool CanEmit(NormalizedElement element, RuntimeGalvotoSettings config)
        => Evaluate(element, config).CanEmit;

    public static bool CanEmit(NormalizedElement element, ContentType contentType, RuntimeGalvotoSettings config)
        => Evaluate(element, contentType, config).CanEmit;

    /// <summary>
    /// Without a mapping index or a matching mapping, the minimum is 0 and there is no skip value;
    /// the MappingMatch label tells these cases apart.
    /// </summary>
    private static MinimumLengthResolution ResolveMinimumLengthMm(
        NormalizedElement element,
        ContentType? contentType,
        RuntimeGalvotoSettings config)
    {
        if (config.MappingIndex is null)
            return new MinimumLengthResolution(0, null, "NoMappingIndex");

        if (MappingIndexLookup.TryResolveElementMapping(
                config.MappingIndex,
                element.Group,
                element.FamilyName,
                element.TypeName,
                out var resolved,
                out var match))
        {
            // Match kinds other than wildcard and legacy prefix are all labelled Exact.
            var matchKind = match switch
            {
                MappingIndexLookup.MatchKind.Wildcard => "Wildcard",
                MappingIndexLookup.MatchKind.LegacyCidPrefix => "Legacy",
                _ => "Exact",
            };
            return BuildResolution(resolved!, contentType, matchKind);
        }

        return new MinimumLengthResolution(0, null, "NoMappingMatch");
    }

    /// <summary>
    /// Per-content-type settings with a minimum length win outright. Otherwise only their skip
    /// value is kept, and extensions get a minimum of 1.0 while every other content type gets 0.
    /// </summary>
    private static MinimumLengthResolution BuildResolution(ResolvedMapping mapping, ContentType? contentType, string mappingMatch)
    {
        if (contentType is not null
            && mapping.AtomicTriggerSettings.TryGetValue(contentType.Value, out var atomicTriggerSettings)
            && atomicTriggerSettings.MinimumDuctLengthMm is not null)
        {
            return new MinimumLengthResolution(
                atomicTriggerSettings.MinimumDuctLengthMm.Value,
                atomicTriggerSettings.DefaultLengthToSkipMm,
                mappingMatch);
        }

        double? defaultLengthToSkipMm = null;
        if (contentType is not null
            && mapping.AtomicTriggerSettings.TryGetValue(contentType.Value, out var perContentSettings))
        {
            defaultLengthToSkipMm = perContentSettings.DefaultLengthToSkipMm;
        }

        // Example: a TopExtension whose mapping has no minimum for it gets 1.0, so a measured
        // extension at or below 1 mm is not emitted.
        if (contentType is ContentType.TopExtension or ContentType.BottomExtension)
            return new MinimumLengthResolution(1.0, defaultLengthToSkipMm, mappingMatch);

        return new MinimumLengthResolution(0, defaultLengthToSkipMm, mappingMatch);
    }

    /// <summary>
    /// The skip check comes first, so an item that matches the default length is dropped even when
    /// it is well above the minimum.
    /// </summary>
    private static bool CanEmitForResolvedSettings(
        double lengthMm,
        MinimumLengthResolution resolution,
        ContentType? contentType)
    {
        // The default-length skip only applies to the Length content type; using it
        // for other content types (e.g. ready-made duct fittings) incorrectly
        // suppressed valid geometry lengths.
        if (contentType == ContentType.Length
            && resolution.DefaultLengthToSkipMm is not null
            && Math.Abs(lengthMm - resolution.DefaultLengthToSkipMm.Value) <= DefaultLengthSkipToleranceMm)
        {
            return false;
        }

        // The minimum comparison is delegated here, so both emission and preview share it.
        return !MinimumLengthGate.IsAtOrBelowMinimum(lengthMm, resolution.MinimumLengthMm);
    }

    /// <summary>
    /// Extension and throat lengths are read only from duct fittings. For a fitting asked for any
    /// other content type, such as Length, the result is null, which Evaluate treats as emit
    /// without a length check.
    /// </summary>
    private static double? TryGetLengthMm(NormalizedElement element, ContentType? contentType)
    {
        if (contentType == ContentType.TopExtension && element is NormalizedDuctFitting topExtensionFitting)
            return topExtensionFitting.TopExtensionMm;
        if (contentType == ContentType.BottomExtension && element is NormalizedDuctFitting bottomExtensionFitting)
            return bottomExtensionFitting.BottomExtensionMm;
        if (contentType == ContentType.Throat && element is NormalizedDuctFitting throatFitting)
            return throatFitting.ThroatMm;

        // Ducts and flex ducts always return their own Length, whatever content type is requested;
        // elements of other kinds have no length.
        return element switch
        {
            NormalizedDuct d => d.Length,
            NormalizedFlexDuct fx => fx.Length,
            NormalizedDuctFitting f => contentType switch
            {
                null => f.TopExtensionMm ?? f.BottomExtensionMm ?? f.ThroatMm,
                _ => null,
            },
            _ => null,
        };
    }
}
