using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Pipeline;

/// <summary>
/// Finds the elements tags may overlap: those whose family and type the configuration lists as ignored and, when the
/// view draws the model in its own (solid) state, those it draws halftone.
/// </summary>
internal static class NonBlockingElementReader
{
    public static IReadOnlyList<long> Resolve(
        Document document,
        View view,
        IReadOnlyList<Element> elements,
        IgnoredFamilyIndex ignored,
        FabricationIdentityNameContext? fabricationIdentityContext,
        SuccessfulReadCache<long, (string FamilyName, string TypeName)> typeIdentityCache,
        bool solidState)
    {
        var nonBlocking = new HashSet<long>();
        if (!ignored.IsEmpty)
        {
            foreach (var element in elements)
            {
                var group = RevitDataBuilder.ElementGroupResolver.GetGroup(element);
                if (group is null)
                {
                    continue;
                }

                var (familyName, typeName) = RevitDataBuilder.NameResolver.GetFamilyAndTypeName(
                    element, document, fabricationIdentityContext, typeIdentityCache);
                if (ignored.Contains(group.Value, familyName, typeName))
                {
                    nonBlocking.Add(element.Id.GetIdValue());
                }
            }
        }

        if (solidState && elements.Count > 0)
        {
            nonBlocking.UnionWith(HalftoneOverrideReader.Resolve(document, view, elements));
        }

        return nonBlocking.OrderBy(static id => id).ToList();
    }
}

/// <summary>The element groups whose collision bodies are read by default.</summary>
internal static class CollisionGroupSelectionPolicy
{
    /// <summary>Air terminals and duct accessories: their solid bodies are swapped for the drawn section where one exists.</summary>
    public static IReadOnlyList<ElementGroup> DefaultGroups { get; } =
        [ElementGroup.AirTerminal, ElementGroup.DuctAccessory, ElementGroup.FabricationDuctAccessory];
}
