
/*
 * Reports every instance whose name is not a valid catalog instance for its parsed element group.
 * The diagnostic lists the catalog's valid names as alternatives. Groups that fail to parse are
 * skipped entirely. Blank instance names are also skipped, so each of those problems yields no
 * diagnostic here.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class CatalogInstanceNameRule : IMappingRule
{
    public string Id => "CatalogInstanceName";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.SavedFile;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        foreach (var group in MappingTraversal.Groups(config))
        {
            if (!Enum.TryParse<ElementGroup>(group.ElementGroup, true, out var elementGroup))
                continue;

            foreach (var instance in MappingTraversal.Instances(group))
            {
                if (string.IsNullOrWhiteSpace(instance.InstanceName) ||
                    SoftwareCatalog.IsValidInstance(elementGroup, instance.InstanceName))
                    continue;

                // Each offending instance gets the full list of catalog names for its group, so
                // the report can suggest a replacement.
                var supportedInstanceNames = SoftwareCatalog
                    .GetInstances(elementGroup)
                    .Select(descriptor => descriptor.InstanceName)
                    .ToArray();
                yield return new Diagnostic(
                    Id,
                    "InvalidInstanceName",
                    Severity,
                    new MappingNodeId(group.ElementGroup, instance.InstanceName),
                    RawValue: instance.InstanceName,
                    RelatedValues: supportedInstanceNames);
            }
        }
    }
}
