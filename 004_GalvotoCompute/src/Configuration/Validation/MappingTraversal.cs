using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvoto.Compute.Configuration.Validation;

/// <summary>
/// The one way to walk the mapping tree. The tree is deeper than its shape
/// suggests - an instance holds selectors, and a selector - not a binding -
/// holds the <see cref="ElementFamilyTypes"/> - so every array access code
/// used to sprinkle inline is one of these navigators. The navigators cover
/// the arrays and nothing else: a string's null-or-empty reaches the checks
/// untouched, because that is the state they diagnose.
/// </summary>
internal static class MappingTraversal
{
    // The navigators exist only to route around the null arrays serialized
    // with omitted properties; after them the checks deal in plain values.
    public static IReadOnlyList<GroupMapping> Groups(TagMappingConfiguration config) =>
        config.Groups ?? Array.Empty<GroupMapping>();

    public static IReadOnlyList<InstanceMapping> Instances(GroupMapping group) =>
        group.Instances ?? Array.Empty<InstanceMapping>();

    public static IReadOnlyList<ElementFamilySelector> Selectors(InstanceMapping instance) =>
        instance.ElementFamilySelectors ?? Array.Empty<ElementFamilySelector>();

    public static IReadOnlyList<PhysicalTagBindingJson> Bindings(ElementFamilySelector selector) =>
        selector.PhysicalTagBindings ?? Array.Empty<PhysicalTagBindingJson>();

    public static IReadOnlyList<ElementFamilyTypes> Families(ElementFamilySelector selector) =>
        selector.ElementFamilies ?? Array.Empty<ElementFamilyTypes>();

    public static IReadOnlyList<string> TypeNames(ElementFamilyTypes family) =>
        family.ElementFamilyTypeNames ?? Array.Empty<string>();

    /// <summary>
    /// A selector is designated by every family name its entries name, in
    /// order - the same label the UI shows. A family with no name contributes
    /// nothing to the label; the rules report it separately.
    /// </summary>
    public static string FamilyLabel(ElementFamilySelector selector) =>
        string.Join(", ",
            Families(selector).Select(family => family.ElementFamilyName)
                .Where(name => !string.IsNullOrWhiteSpace(name)));

    public static IReadOnlyList<AtomicContentTriggerSettingsJson> AtomicSettings(ElementFamilySelector selector) =>
        selector.AtomicTriggerSettings ?? Array.Empty<AtomicContentTriggerSettingsJson>();

    /// <summary>
    /// Every selector under <paramref name="config"/>, with its position.
    /// Groups the enum does not recognize are skipped - the config-structure
    /// rule reports them, and walking them would double-report.
    /// </summary>
    public static IEnumerable<SelectorContext> AllSelectors(TagMappingConfiguration config)
    {
        // An iterator: nothing runs until it is enumerated, and each enumeration re-walks the
        // config as it is then. A null config therefore throws on the first MoveNext, not at this
        // call.
        foreach (var group in Groups(config))
        {
            // Case is ignored, so "duct" and "Duct" both pass. A null or blank name fails the
            // parse, and its whole subtree is skipped.
            if (!Enum.TryParse<ElementGroup>(group.ElementGroup, true, out _))
                continue;

            foreach (var instance in Instances(group))
            {
                // An instance with no selectors yields nothing, so rules built on this walk never
                // see it.
                foreach (var selector in Selectors(instance))
                    yield return new SelectorContext(group, instance, selector);
            }
        }
    }

    /// <summary>
    /// Every element family of every selector.
    /// </summary>
    public static IEnumerable<FamilyContext> AllFamilies(TagMappingConfiguration config)
    {
        foreach (var context in AllSelectors(config))
        {
            // A selector with no families yields nothing here. IsIncompleteSelector is what
            // reports that case.
            foreach (var family in Families(context.Selector))
                yield return new FamilyContext(context.Group, context.Instance, context.Selector, family);
        }
    }

    /// <summary>
    /// True when the selector names no element family at all, or names one
    /// that is missing or has no name - structurally empty, not a conflict.
    /// </summary>
    public static bool IsIncompleteSelector(ElementFamilySelector selector)
    {
        var families = Families(selector);
        // Any stops at the first incomplete entry. For example, an entry "Pipe" with types ["A"]
        // followed by an entry with a blank name gives true.
        return families.Count == 0 || families.Any(IsIncompleteFamily);
    }

    /// <summary>
    /// True when the entry names no family, names no types, or names a blank type.
    /// </summary>
    public static bool IsIncompleteFamily(ElementFamilyTypes family) =>
        string.IsNullOrWhiteSpace(family.ElementFamilyName) ||
        TypeNames(family).Count == 0 ||
        TypeNames(family).Any(string.IsNullOrWhiteSpace);

    /// <summary>
    /// True when either name of the binding is missing.
    /// </summary>
    public static bool IsIncompleteBinding(PhysicalTagBindingJson binding) =>
        string.IsNullOrWhiteSpace(binding.TagFamilyName) ||
        string.IsNullOrWhiteSpace(binding.TagFamilyTypeName);

    public readonly record struct SelectorContext(
        GroupMapping Group, InstanceMapping Instance, ElementFamilySelector Selector);

    public readonly record struct FamilyContext(
        GroupMapping Group, InstanceMapping Instance, ElementFamilySelector Selector,
        ElementFamilyTypes Family);
}
