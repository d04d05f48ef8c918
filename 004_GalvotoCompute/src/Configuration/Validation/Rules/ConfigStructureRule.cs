
/*
 * Validates the basic shape of the saved mapping: the placement style, the presence of the group
 * list, and each group's element group, instances, instance names and selector lists. Problems at
 * the root are reported on a node id built from the empty root group.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class ConfigStructureRule : IMappingRule
{
    internal const string RootElementGroup = "";

    public string Id => "ConfigStructure";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.SavedFile;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        // An invalid placement style is reported, but the structural checks below still run.
        if (!PlacementStylePolicy.TryParse(config.PlacementStyle, out _))
        {
            yield return new Diagnostic(
                Id,
                "InvalidPlacementStyle",
                Severity,
                new MappingNodeId(RootElementGroup),
                RawValue: config.PlacementStyle);
        }

        // Without a group list nothing else can be checked. Validation reports once and ends.
        if (config.Groups is not { } groups)
        {
            yield return new Diagnostic(Id, "RootGroupsMissing", Severity, new MappingNodeId(RootElementGroup));
            yield break;
        }

        foreach (var group in groups)
        {
            // If the element group does not parse, its instances are not inspected.
            if (!Enum.TryParse<ElementGroup>(group.ElementGroup, true, out _))
            {
                yield return new Diagnostic(
                    Id,
                    "InvalidElementGroup",
                    Severity,
                    new MappingNodeId(group.ElementGroup),
                    RawValue: group.ElementGroup);
                continue;
            }

            // This matches both a null and an empty instance list.
            if (group.Instances is not { Count: > 0 } instances)
            {
                yield return new Diagnostic(Id, "EmptyInstances", Severity, new MappingNodeId(group.ElementGroup));
                continue;
            }

            foreach (var instance in instances)
            {
                // A blank name does not stop the selector check below, so one instance can get two
                // diagnostics.
                if (string.IsNullOrWhiteSpace(instance.InstanceName))
                {
                    yield return new Diagnostic(
                        Id,
                        "EmptyInstanceName",
                        Severity,
                        new MappingNodeId(group.ElementGroup, instance.InstanceName));
                }

                if (instance.ElementFamilySelectors is not { Count: > 0 })
                {
                    yield return new Diagnostic(
                        Id,
                        "EmptyElementFamilySelectors",
                        Severity,
                        new MappingNodeId(group.ElementGroup, instance.InstanceName));
                }
            }
        }
    }
}
