/*
 * Copies an element's identity fields, plus the chosen content type and the emitting rule's name,
 * into a new AtomicContentRequirement, which every rule below returns on success.
 */
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;

namespace Galvoto.Compute.Rules;

internal static class AtomicContentRequirementFactory
{
    public static AtomicContentRequirement Create(
        NormalizedElement element,
        ContentType contentType,
        string emittingRuleName) =>
        new(
            element.ElementId,
            element.Group,
            element.InstanceName,
            element.FamilyName,
            element.TypeName,
            contentType,
            emittingRuleName);
}
