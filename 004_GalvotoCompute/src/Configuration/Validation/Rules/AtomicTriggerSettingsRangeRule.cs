
/*
 * Range-checks the numeric trigger settings of each atomic entry in every selector. It also flags
 * defaults that only make sense for another content type: a skip length on non-Length content, or
 * a slope on non-Slope content. Every check is independent, so one entry can yield several
 * diagnostics. Entries without trigger settings are skipped.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class AtomicTriggerSettingsRangeRule : IMappingRule
{
    public string Id => "AtomicTriggerSettingsRange";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.AutoTag;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        foreach (var context in MappingTraversal.AllSelectors(config))
        {
            if (context.Selector.AtomicTriggerSettings is null)
                continue;

            var selectorNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id,
                null,
                null);

            foreach (var atomicSettings in MappingTraversal.AtomicSettings(context.Selector))
            {
                var triggerSettings = atomicSettings.TriggerSettings;
                // Skipping a missing settings block here means the checks below never dereference
                // null.
                if (triggerSettings is null)
                    continue;

                // The raw content-type string goes into the node id even when it does not parse,
                // so each diagnostic still points at its entry.
                var nodeId = selectorNodeId with { ContentType = atomicSettings.ContentType };
                // Parse failure is not reported here. It only turns off the two content-type
                // mismatch checks further down.
                var contentTypeParsed = Enum.TryParse<ContentType>(atomicSettings.ContentType, true, out var contentType);
                // The pattern "is < 0" does not match null, so an unset value passes. Zero is also
                // accepted.
                if (triggerSettings.MinimumDuctLengthMm is < 0)
                {
                    yield return new Diagnostic(
                        Id,
                        "NegativeAtomicMinimumDuctLength",
                        Severity,
                        nodeId,
                        MappingTraversal.FamilyLabel(context.Selector));
                }

                if (triggerSettings.MinimumPipeLengthMm is < 0)
                {
                    yield return new Diagnostic(
                        Id,
                        "NegativeAtomicMinimumPipeLength",
                        Severity,
                        nodeId,
                        MappingTraversal.FamilyLabel(context.Selector));
                }

                // Only negative frequencies are flagged. Zero and null pass.
                if (triggerSettings.Frequency is < 0)
                {
                    yield return new Diagnostic(
                        Id,
                        "InvalidAtomicFrequency",
                        Severity,
                        nodeId,
                        MappingTraversal.FamilyLabel(context.Selector));
                }

                if (triggerSettings.DefaultLengthToSkipMm is < 0)
                {
                    yield return new Diagnostic(
                        Id,
                        "NegativeAtomicDefaultLengthToSkip",
                        Severity,
                        nodeId,
                        MappingTraversal.FamilyLabel(context.Selector));
                }

                // This needs a value, a parsed type, and a type other than Length. An entry typed
                // "Slope" with a skip length of 0 is flagged. An unparseable type is never flagged
                // here.
                if (triggerSettings.DefaultLengthToSkipMm.HasValue && contentTypeParsed &&
                    contentType != ContentType.Length)
                {
                    yield return new Diagnostic(
                        Id,
                        "DefaultLengthToSkipUsedOnNonLengthAtomicContent",
                        Severity,
                        nodeId,
                        MappingTraversal.FamilyLabel(context.Selector));
                }

                // This mirrors the skip-length check, but for slope defaults on any content type
                // other than Slope.
                if (triggerSettings.DefaultSlope.HasValue && contentTypeParsed &&
                    contentType != ContentType.Slope)
                {
                    yield return new Diagnostic(
                        Id,
                        "DefaultSlopeUsedOnNonSlopeAtomicContent",
                        Severity,
                        nodeId,
                        MappingTraversal.FamilyLabel(context.Selector));
                }
            }
        }
    }
}
