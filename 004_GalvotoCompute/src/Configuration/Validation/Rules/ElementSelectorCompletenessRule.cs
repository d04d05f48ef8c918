
/*
 * Checks that each selector lists at least one element family, and that every family has a name
 * and a non-empty list of non-blank type names. These diagnostics all point at the selector, not
 * the family.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class ElementSelectorCompletenessRule : IMappingRule
{
    public string Id => "ElementSelectorCompleteness";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.AutoTag;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        foreach (var context in MappingTraversal.AllSelectors(config))
        {
            var nodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id);
            IReadOnlyList<ElementFamilyTypes> families = MappingTraversal.Families(context.Selector);

            // With no families there is nothing more to inspect, so one diagnostic is yielded and
            // the selector is left.
            if (families.Count == 0)
            {
                yield return new Diagnostic(Id, "EmptyElementFamilies", Severity, nodeId);
                continue;
            }

            foreach (var family in families)
            {
                // A blank family name is reported, but its type names are still checked.
                if (string.IsNullOrWhiteSpace(family.ElementFamilyName))
                    yield return new Diagnostic(Id, "EmptyElementFamilyName", Severity, nodeId);

                IReadOnlyList<string> typeNames = MappingTraversal.TypeNames(family);
                // The two type checks exclude each other. An empty list gets only the empty
                // diagnostic, and a list with a blank entry gets only the blank one.
                if (typeNames.Count == 0)
                {
                    yield return new Diagnostic(
                        Id,
                        "EmptyElementFamilyTypeNames",
                        Severity,
                        nodeId,
                        family.ElementFamilyName);
                }
                else if (typeNames.Any(string.IsNullOrWhiteSpace))
                {
                    yield return new Diagnostic(
                        Id,
                        "BlankElementFamilyTypeName",
                        Severity,
                        nodeId,
                        family.ElementFamilyName);
                }
            }
        }
    }
}
