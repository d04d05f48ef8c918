using System.Collections.Generic;

using Galvoto.Compute.Configuration.Validation.Rules;

namespace Galvoto.Compute.Configuration.Validation;

/// <summary>
/// The registry of active rules. Adding a rule type registers it everywhere it is
/// needed: every consumer walks this set.
/// </summary>
public static class MappingRuleSet
{
    /// <summary>
    /// Built once by the initializer, so every read of All returns the same rule instances. A rule
    /// is shared across validations and must keep no per-run state.
    /// </summary>
    public static IReadOnlyList<IMappingRule> All { get; } =
    [
        new ConfigStructureRule(),
        new CatalogInstanceNameRule(),
        new SelectorIdentityRule(),
        new ElementSelectorCompletenessRule(),
        new ElementSelectorOverlapRule(),
        new FabricationTypeInDuctGroupRule(),
        new PhysicalBindingIdentityRule(),
        new PhysicalBindingContentTypeRule(),
        new PhysicalBindingCompletenessRule(),
        new DuplicateTagAssignmentRule(),
        new NoUsableTagBindingRule(),
        new AtomicTriggerContentTypeRule(),
        new AtomicTriggerSettingsRangeRule(),
        new ElementFamilyPresenceRule(),
        new ElementTypePresenceRule(),
        new TagFamilyPresenceRule(),
        new TagTypePresenceRule(),
    ];
}
