using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.Validation;

public static class ConfigValidator
{
    public static ValidationReport Validate(TagMappingConfiguration config, ProjectFacts facts)
    {
        Guard.ThrowIfNull(config, nameof(config));
        Guard.ThrowIfNull(facts, nameof(facts));
        var coalesced = TagMappingCollectionCoalescer.Coalesce(config);
        var withAutoTags = AutoTagCopy.From(coalesced);
        var diagnostics = new List<Diagnostic>();
        foreach (var rule in MappingRuleSet.All)
        {
            // Rules that declare MappingCopy.AutoTag see the auto-tag copy; all others see the
            // coalesced mapping. Diagnostics keep rule order.
            var source = rule.Reads == MappingCopy.AutoTag ? withAutoTags : coalesced;
            diagnostics.AddRange(rule.Check(source, facts));
        }

        return new ValidationReport(diagnostics);
    }
}
