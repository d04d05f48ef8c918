/*
 * Lists each (family name, type name) pair a selector names, lazily and in selector order. It
 * skips null families, blank family names and blank type names, treats missing lists as empty, and
 * keeps duplicate pairs.
 */
namespace Galvoto.Compute.Configuration;

/// <summary>The (family, type) pairs a selector claims, in selector order; "*" stays as written.</summary>
public static class ElementFamilySelectorClaims
{
    public static IEnumerable<(string FamilyName, string TypeName)> Enumerate(ElementFamilySelector selector)
    {
        // Because this is an iterator, the null check runs on the first MoveNext, not when
        // Enumerate is called.
        Guard.ThrowIfNull(selector);

        foreach (var family in selector.ElementFamilies ?? Array.Empty<ElementFamilyTypes>())
        {
            if (family is null || string.IsNullOrWhiteSpace(family.ElementFamilyName))
                continue;

            foreach (var typeName in family.ElementFamilyTypeNames ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(typeName))
                    yield return (family.ElementFamilyName, typeName);
            }
        }
    }
}
