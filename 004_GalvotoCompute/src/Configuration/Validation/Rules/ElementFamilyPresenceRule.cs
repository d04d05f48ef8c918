
/*
 * For every family entry, checks that the family name exists among the project's runtime families
 * for its element group. Entries with an unparseable group are skipped. So are entries without a
 * usable name and at least one non-blank type name. When the project facts are unknown, or have no
 * entry for the group, the diagnostic is raised with Unknown severity instead of Error.
 */
namespace Galvoto.Compute.Configuration.Validation.Rules;

public sealed class ElementFamilyPresenceRule : IMappingRule
{
    public string Id => "ElementFamilyPresence";

    public ValidationSeverity Severity => ValidationSeverity.Error;

    public MappingCopy Reads => MappingCopy.AutoTag;

    public IEnumerable<Diagnostic> Check(TagMappingConfiguration config, ProjectFacts facts)
    {
        foreach (var context in MappingTraversal.AllFamilies(config))
        {
            if (!Enum.TryParse<ElementGroup>(context.Group.ElementGroup, true, out var elementGroup) ||
                !HasUsableFamilyAndTypes(context.Family))
                continue;

            var nodeId = new MappingNodeId(
                context.Group.ElementGroup,
                context.Instance.InstanceName,
                context.Selector.Id);
            // Without project facts the rule cannot decide, so it reports Unknown rather than a
            // false error.
            if (!facts.IsKnown)
            {
                yield return new Diagnostic(
                    Id,
                    "MissingElementFamily",
                    ValidationSeverity.Unknown,
                    nodeId,
                    context.Family.ElementFamilyName);
                continue;
            }

            if (!facts.ElementFamilyNamesByGroup.TryGetValue(elementGroup, out var runtimeFamilyNames))
            {
                yield return new Diagnostic(
                    Id,
                    "MissingElementFamily",
                    ValidationSeverity.Unknown,
                    nodeId,
                    context.Family.ElementFamilyName);
                continue;
            }

            // Only a definite miss is an Error. The names WhitespaceVariantNames finds in the
            // runtime set are attached as RelatedValues.
            if (!runtimeFamilyNames.Contains(context.Family.ElementFamilyName))
            {
                yield return new Diagnostic(
                    Id,
                    "MissingElementFamily",
                    Severity,
                    nodeId,
                    context.Family.ElementFamilyName,
                    RelatedValues: WhitespaceVariantNames.Find(context.Family.ElementFamilyName, runtimeFamilyNames));
            }
        }
    }

    /// <summary>
    /// Returns true only for a non-blank family name with at least one non-blank type name. For
    /// example, types ["", "A"] are usable, while ["", " "] or an empty list are not.
    /// </summary>
    private static bool HasUsableFamilyAndTypes(ElementFamilyTypes family)
    {
        if (string.IsNullOrWhiteSpace(family.ElementFamilyName))
            return false;

        var typeNames = MappingTraversal.TypeNames(family);
        return typeNames.Count > 0 && !typeNames.All(string.IsNullOrWhiteSpace);
    }
}
