/*
 * Turns a cascade resolution into a tag mapping configuration, ordered as element group, then
 * instance name, then element family selectors. Tag bindings count only when they cover at least
 * one content type. They are indexed by host family and type, and only resolved element decisions
 * that have an instance name and a host with such bindings are mapped. Hosts whose binding sets
 * describe identically share one selector. Groups and instances that end up with no selectors are
 * dropped. ResolvedWithoutTagBindings applies the same filters and returns the accepted decisions
 * that Build leaves out.
 */
namespace Galvoto.Compute.Configuration.MappingCascade;

public sealed class CascadeConfigurationBuilder : ICascadeConfigurationBuilder
{
    public TagMappingConfiguration Build(CascadeResolution resolution)
    {
        var acceptedBindingDecisions = resolution.TagBindings
            .Where(IsAcceptedForConfiguration)
            .ToList();
        var bindingsByHost = IndexBindingsByHost(acceptedBindingDecisions);
        // Groups are sorted by the default ordering of the group key, while instance, family and
        // type names later use ordinal ordering.
        var groups = resolution.ElementDecisions
            .Where(IsAcceptedForConfiguration)
            .Where(decision => bindingsByHost.ContainsKey(HostKey.From(decision.Identity)))
            .GroupBy(decision => decision.Identity.Group)
            .OrderBy(group => group.Key)
            .Select(group => new GroupMapping(
                group.Key.ToString(),
                BuildInstances(group.ToList(), bindingsByHost)))
            .Where(group => group.Instances.Count > 0)
            .ToList();

        return new TagMappingConfiguration(groups);
    }

    /// <summary>
    /// Complement of Build's element filter: accepted decisions whose host has no accepted binding.
    /// Together with Build, it accounts for every accepted decision.
    /// </summary>
    public static IReadOnlyList<ElementDecision> ResolvedWithoutTagBindings(CascadeResolution resolution)
    {
        var acceptedBindingDecisions = resolution.TagBindings
            .Where(IsAcceptedForConfiguration)
            .ToList();
        var bindingsByHost = IndexBindingsByHost(acceptedBindingDecisions);

        return resolution.ElementDecisions
            .Where(IsAcceptedForConfiguration)
            .Where(decision => !bindingsByHost.ContainsKey(HostKey.From(decision.Identity)))
            .ToList();
    }

    /// <summary>
    /// Hosts with no indexed bindings get an empty list, so DescribeBindings yields an empty
    /// description rather than failing.
    /// </summary>
    private static IReadOnlyList<TagBindingDecision> HostBindings(
        IReadOnlyDictionary<HostKey, IReadOnlyList<TagBindingDecision>> bindingsByHost,
        ElementIdentity identity)
    {
        return bindingsByHost.TryGetValue(HostKey.From(identity), out var bindings)
            ? bindings
            : [];
    }

    /// <summary>
    /// Record-struct equality compares group, family and type name by value, so decisions and
    /// bindings naming the same host meet under one dictionary key.
    /// </summary>
    private readonly record struct HostKey(
        ElementGroup Group,
        string FamilyName,
        string TypeName)
    {
        public static HostKey From(ElementIdentity identity) => new(
            identity.Group,
            identity.FamilyName,
            identity.TypeName);
    }

    private readonly record struct TagKey(
        ElementGroup Group,
        string FamilyName,
        string TypeName)
    {
        public static TagKey From(TagIdentity identity) => new(
            identity.Group,
            identity.TagFamilyName,
            identity.TagFamilyTypeName);
    }

    /// <summary>
    /// A decision that is unresolved or has a null instance name is excluded from both Build and
    /// ResolvedWithoutTagBindings.
    /// </summary>
    private static bool IsAcceptedForConfiguration(ElementDecision decision) =>
        decision.InstanceName is not null &&
        decision.Disposition == ElementDecisionDisposition.Resolved;

    private static bool IsAcceptedForConfiguration(TagBindingDecision binding) =>
        binding.CoveredContentTypes.Count > 0;

    /// <summary>
    /// An instance whose selectors all had no bindings gets an empty selector list and is dropped
    /// here.
    /// </summary>
    private static IReadOnlyList<InstanceMapping> BuildInstances(
        IReadOnlyList<ElementDecision> decisions,
        IReadOnlyDictionary<HostKey, IReadOnlyList<TagBindingDecision>> bindingsByHost) =>
        decisions
            .GroupBy(decision => decision.InstanceName!)
            .OrderBy(instance => instance.Key, StringComparer.Ordinal)
            .Select(instance => new InstanceMapping(
                instance.Key,
                BuildSelectors(instance.ToList(), bindingsByHost)))
            .Where(instance => instance.ElementFamilySelectors.Count > 0)
            .ToList();

    private static IReadOnlyList<ElementFamilySelector> BuildSelectors(
        IReadOnlyList<ElementDecision> decisions,
        IReadOnlyDictionary<HostKey, IReadOnlyList<TagBindingDecision>> bindingsByHost)
    {
        var selectors = new List<ElementFamilySelector>();

        // The grouping key is the canonical binding description. For example, two host types bound
        // to the same tag with the same content types and enabled flag fall into one selector that
        // lists both.
        foreach (var shape in decisions
            .GroupBy(decision => DescribeBindings(HostBindings(bindingsByHost, decision.Identity)))
            .OrderBy(shape => shape.Key, StringComparer.Ordinal))
        {
            // Every decision in the shape has an equal description, so the first one's bindings
            // represent the whole shape.
            var bindingDecisions = HostBindings(bindingsByHost, shape.First().Identity);
            var bindings = BuildBindings(bindingDecisions);
            if (bindings.Count == 0)
            {
                continue;
            }

            var familyTypes = shape
                .GroupBy(decision => decision.Identity.FamilyName)
                .OrderBy(family => family.Key, StringComparer.Ordinal)
                .Select(family => new ElementFamilyTypes(
                    family.Key,
                    family.Select(decision => decision.Identity.TypeName)
                        .OrderBy(typeName => typeName, StringComparer.Ordinal)
                        .ToList()))
                .ToList();

            selectors.Add(new ElementFamilySelector(
                familyTypes,
                bindings,
                Id: MappingIdentity.NewId()));
        }

        return selectors;
    }

    private static IReadOnlyList<PhysicalTagBindingJson> BuildBindings(IReadOnlyList<TagBindingDecision> bindings)
    {
        // Ids are made unique only among the bindings of one selector, because this set is created
        // per call.
        var used = new HashSet<string>(StringComparer.Ordinal);

        return bindings
            .Where(binding => binding.CoveredContentTypes.Count > 0)
            .Select(binding =>
            {
                var id = MakeUniqueBindingId(binding, used);
                var coveredContentTypes = binding.CoveredContentTypes
                    .Select(contentType => contentType.ToString())
                    .ToList();

                return new PhysicalTagBindingJson(
                    id,
                    coveredContentTypes,
                    binding.Tag.TagFamilyName,
                    binding.Tag.TagFamilyTypeName,
                    IsEnabled: binding.IsEnabled ? null : false);
            })
            .ToList();
    }

    /// <summary>
    /// Example: tag family "Door Tag" and type "Type 1" seed "door-tag-type-1". If that id is
    /// already used in this selector, the loop tries "door-tag-type-1-2", then "-3", until the set
    /// accepts one.
    /// </summary>
    private static string MakeUniqueBindingId(TagBindingDecision binding, HashSet<string> used)
    {
        var seed = Kebab($"{binding.Tag.TagFamilyName}-{binding.Tag.TagFamilyTypeName}");
        // When neither name contains a letter or digit, Kebab returns an empty string, so a fixed
        // seed is used.
        if (seed.Length == 0)
        {
            seed = "tag";
        }

        var id = seed;
        var suffix = 2;
        while (!used.Add(id))
        {
            id = $"{seed}-{suffix}";
            suffix++;
        }

        return id;
    }

    /// <summary>
    /// Lowercases the value and turns every non-alphanumeric character into a dash. Splitting on
    /// dashes with empty entries removed then collapses runs and trims the ends. For example,
    /// "Door_Tag  A" becomes "door-tag-a".
    /// </summary>
    private static string Kebab(string value)
    {
        var chars = value
            .ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray();

        return string.Join("-", new string(chars).Split('-', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Sorting bindings by family and type name, and content types by their default order, makes
    /// the description independent of input order. Equal binding sets therefore always compare
    /// equal.
    /// </summary>
    private static string DescribeBindings(IReadOnlyList<TagBindingDecision> bindings) =>
        string.Join(
            "|",
            bindings
                .OrderBy(binding => binding.Tag.TagFamilyName, StringComparer.Ordinal)
                .ThenBy(binding => binding.Tag.TagFamilyTypeName, StringComparer.Ordinal)
                .Select(binding =>
                    $"{binding.Tag.TagFamilyName}:{binding.Tag.TagFamilyTypeName}:{binding.IsEnabled}:" +
                    string.Join(",", binding.CoveredContentTypes.OrderBy(contentType => contentType))));

    /// <summary>
    /// Repeats the covered-content check so the index never holds a binding that Build would
    /// reject.
    /// </summary>
    private static IReadOnlyDictionary<HostKey, IReadOnlyList<TagBindingDecision>> IndexBindingsByHost(
        IReadOnlyList<TagBindingDecision> bindings) =>
        bindings
            .Where(binding => binding.CoveredContentTypes.Count > 0)
            .GroupBy(binding => HostKey.From(binding.Host))
            .ToDictionary(host => host.Key, host => (IReadOnlyList<TagBindingDecision>)host.ToList());
}
