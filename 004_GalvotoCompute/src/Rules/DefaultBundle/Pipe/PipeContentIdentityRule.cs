/*
 * Decides whether a pipe gets one configured content type (size, system abbreviation or elevation
 * in the default bundle). Drop checks run in this order: content gating, through-view
 * continuation, steep offset, slope for elevation only, and a configured minimum length. Each drop
 * is reported to PipeEmissionTrace with a short reason before null is returned. The length check
 * needs a NormalizedPipe and a mapping resolved from the settings' mapping index; without either,
 * the pipe passes that check. TooShortFor reuses the same length test to list the mapped content
 * types a pipe is too short for.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Logging;
using Galvoto.Compute.Pipeline;
using Galvoto.Compute.Rules;

namespace Galvoto.Compute.Rules.DefaultBundle.Pipe;

/// <summary>
/// Identity rules for Pipe families. Emission is gated by config, not by catalog item Type membership.
/// </summary>
public sealed class PipeContentIdentityRule : ITriggerRule
{
    private readonly string _ruleName;

    public PipeContentIdentityRule(ContentType emittedContentType, string ruleName)
    {
        EmittedContentType = emittedContentType;
        _ruleName = ruleName;
    }

    public ElementGroup TargetGroup => ElementGroup.Pipe;

    public IReadOnlySet<string>? TargetInstances => SoftwareCatalog.GetInstancesSupportingContent(TargetGroup, EmittedContentType);

    public ContentType EmittedContentType { get; }

    public AtomicContentRequirement? Evaluate(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        PipelineRunContext context)
    {
        if (!ContentGating.IsContentAvailable(element, EmittedContentType, config))
        {
            PipeEmissionTrace.RuleDropped(element, EmittedContentType, "contentUnavailable");
            return null;
        }

        if (element.Geometry.IsThroughViewContinuation)
        {
            PipeEmissionTrace.RuleDropped(element, EmittedContentType, "throughView");
            return null;
        }

        if (element.Geometry.IsSteepOffset)
        {
            PipeEmissionTrace.RuleDropped(element, EmittedContentType, "steepOffset");
            return null;
        }

        // Only elevation is withheld for sloped pipes; size and abbreviation still pass.
        if (EmittedContentType == ContentType.Elevation && element.Geometry.IsSloped)
        {
            PipeEmissionTrace.RuleDropped(element, EmittedContentType, "sloped");
            return null;
        }

        // Elements that are not NormalizedPipe, or whose group, family and type resolve to no
        // mapping, skip the length gate and still emit.
        if (element is NormalizedPipe pipe && TryResolveMapping(pipe, config, out var mapping))
        {
            if (IsTooShort(pipe, mapping, EmittedContentType, out var minimum))
            {
                // For Length 120 and a minimum of 150, the reason reads "minLength 120.00 <=
                // 150.00".
                PipeEmissionTrace.RuleDropped(element, EmittedContentType, $"minLength {pipe.Length:F2} <= {minimum:F2}");
                return null;
            }
        }

        return AtomicContentRequirementFactory.Create(element, EmittedContentType, _ruleName);
    }

    /// <summary>
    /// Ignores geometry and content gating, and returns an empty set when no mapping resolves.
    /// </summary>
    public static IReadOnlySet<ContentType> TooShortFor(
        NormalizedPipe pipe,
        RuntimeGalvotoSettings config)
    {
        if (!TryResolveMapping(pipe, config, out var mapping))
        {
            return ReadOnlySetHelper.Create(new HashSet<ContentType>());
        }

        return ReadOnlySetHelper.Create(mapping.AvailableAtomicContent
            .Where(content => IsTooShort(pipe, mapping, content, out _))
            .ToHashSet());
    }

    private static bool IsTooShort(
        NormalizedPipe pipe,
        ResolvedMapping mapping,
        ContentType content,
        out double minimum)
    {
        minimum = 0;
        // Missing settings for the content, no minimum, or a minimum of zero or less all disable
        // the gate and leave minimum at 0.
        if (!mapping.AtomicTriggerSettings.TryGetValue(content, out var settings) ||
            settings.MinimumPipeLengthMm is not { } min ||
            min <= 0)
        {
            return false;
        }

        minimum = min;
        return MinimumLengthGate.IsAtOrBelowMinimum(pipe.Length, minimum);
    }

    private static bool TryResolveMapping(
        NormalizedElement element,
        RuntimeGalvotoSettings config,
        out ResolvedMapping? mapping)
    {
        mapping = default;
        // A null mapping index means no mapping, and the lookup is not called.
        return config.MappingIndex is not null &&
            MappingIndexLookup.TryResolveElementMapping(
                config.MappingIndex,
                element.Group,
                element.FamilyName,
                element.TypeName,
                out mapping);
    }
}
