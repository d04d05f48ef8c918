
/*
 * Warns when one selector has several active, complete bindings that point at the same tag family
 * and type. Every binding in such a group is reported. Each report lists the other bindings and
 * the content types they cover.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class DuplicateTagAssignmentRule : IMappingRule
{
    public string Id => "DuplicateTagAssignment";

    public ValidationSeverity Severity => ValidationSeverity.Warning;

    public MappingCopy Reads => MappingCopy.AutoTag;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        foreach (var context in MappingTraversal.AllSelectors(config))
        {
            var selectorNodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id);
            // Inactive and incomplete bindings never count toward a duplicate.
            var usableBindings = MappingTraversal.Bindings(context.Selector)
                .Where(binding => binding.IsActive && !MappingTraversal.IsIncompleteBinding(binding));
            // The key is the pair of family and type names, compared as strings. A group is a
            // duplicate only with two or more members.
            var duplicateSharings = usableBindings
                .GroupBy(binding => (binding.TagFamilyName, binding.TagFamilyTypeName))
                .Where(group => group.Count() > 1);

            foreach (var sharing in duplicateSharings)
            {
                // Each member gets its own diagnostic. For example, bindings A, B and C on the
                // same tag produce three warnings, and A's lists B and C as related.
                foreach (var binding in sharing)
                {
                    var other = sharing.Where(other => other.Id != binding.Id).ToList();

                    // RelatedValues merges the distinct covered content types of the other
                    // bindings. A null list counts as empty.
                    yield return new Diagnostic(
                        Id,
                        "DuplicateTagAssignment",
                        Severity,
                        selectorNodeId with { BindingId = binding.Id },
                        MappingTraversal.FamilyLabel(context.Selector),
                        TagFamilyName: binding.TagFamilyName,
                        TagFamilyTypeName: binding.TagFamilyTypeName,
                        RelatedValues: other
                            .SelectMany(other => other.CoveredContentTypes ?? [])
                            .Distinct()
                            .ToList(),
                        RelatedNodeIds: other.Select(other => selectorNodeId with { BindingId = other.Id }).ToList());
                }
            }
        }
    }
}
