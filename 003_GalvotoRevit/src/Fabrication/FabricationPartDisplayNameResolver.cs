/*
 * Derives readable names for a Revit fabrication part by trying a fixed order of parameter and
 * property reads, each wrapped so a throwing Revit read gives null instead of an exception.
 * ResolveTypeDisplayName falls through instance parameters, the fitting description, the type's
 * family name, alias, product name, element name and item number, and ends at the "CID · family"
 * identity name. ResolveTypeFamilyName reads the type element's FamilyName, then its "Family Name"
 * parameter, and can memoize the result per type id in a dictionary the caller owns.
 * IsMeaningfulName is the shared filter for every candidate.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Fabrication;

internal static class FabricationPartDisplayNameResolver
{
    public static string? ResolveTypeDisplayName(FabricationPart fabricationPart)
    {
        // Each later read is reached only when every earlier one came back null, blank, "Default"
        // or digits only, so the order here sets which name wins.
        var familyAndType = ReadNamedParameter(fabricationPart, "Family and Type");
        if (IsMeaningfulName(familyAndType))
        {
            return familyAndType;
        }

        var family = ReadNamedParameter(fabricationPart, "Family");
        if (IsMeaningfulName(family))
        {
            return family;
        }

        var fittingDescription = ResolveFittingDescription(fabricationPart);
        if (IsMeaningfulName(fittingDescription))
        {
            return fittingDescription;
        }

        var typeElement = ResolveTypeElement(fabricationPart);
        if (typeElement is not null)
        {
            var typeFamilyName = ReadNamedParameter(typeElement, "Family Name");
            if (IsMeaningfulName(typeFamilyName))
            {
                return typeFamilyName;
            }
        }

        var typeAlias = SafeTrim(() => fabricationPart.Alias);
        if (IsMeaningfulName(typeAlias))
        {
            return typeAlias;
        }

        var typeProductName = SafeTrim(() => fabricationPart.ProductName);
        if (IsMeaningfulName(typeProductName))
        {
            return typeProductName;
        }

        var elementName = SafeTrim(() => fabricationPart.Name);
        if (IsMeaningfulName(elementName))
        {
            return elementName;
        }

        var itemNumber = SafeTrim(() => fabricationPart.ItemNumber);
        // Only a whitespace check applies here, so a digits-only item number such as "42" is kept,
        // giving "Item 42 | CID 7 · Duct", or "Item 42 | " when the identity name is null.
        if (!string.IsNullOrWhiteSpace(itemNumber))
        {
            return $"Item {itemNumber} | {ResolveIdentityTypeName(fabricationPart)}";
        }

        return ResolveIdentityTypeName(fabricationPart);
    }

    /// <summary>
    /// The per-part type identity "CID {cid} · {family}", or null when the part's type carries no
    /// meaningful family name. It matches the shared scan name of an unambiguous type, so a
    /// fingerprint and every later save produce the same TypeName.
    /// </summary>
    public static string? ResolveIdentityTypeName(FabricationPart fabricationPart)
    {
        var customId = fabricationPart.ItemCustomId;
        var family = ResolveTypeFamilyName(fabricationPart);
        // CID 12 with family "Round Duct" gives "CID 12 · Round Duct", the same text the table
        // builds for a type whose key no other type shares.
        return IsMeaningfulName(family) ? FabricationIdentityNameTable.BuildTypeName(customId, family!) : null;
    }

    public static string? ResolveTypeFamilyName(
        FabricationPart fabricationPart,
        IDictionary<long, string>? typeFamilyCache = null)
    {
        // The type id is read only when a cache is passed, so uncached calls skip that extra
        // interop read.
        long? typeId = null;
        if (typeFamilyCache is not null)
        {
            typeId = SafeTypeIdValue(fabricationPart);
            if (typeId is { } cachedTypeId && typeFamilyCache.TryGetValue(cachedTypeId, out var cachedFamily))
            {
                return cachedFamily;
            }
        }

        var familyName = ResolveTypeFamilyNameUncached(fabricationPart);
        // A null family is stored too, so a type whose family cannot be read is answered from the
        // cache next time; a failed type-id read leaves the cache untouched.
        if (typeFamilyCache is not null && typeId is { } resolvedTypeId)
        {
            typeFamilyCache[resolvedTypeId] = familyName!;
        }

        return familyName;
    }

    private static string? ResolveTypeFamilyNameUncached(FabricationPart fabricationPart)
    {
        var typeElement = ResolveTypeElement(fabricationPart);
        // FamilyName is only available on ElementType; any other type element goes straight to the
        // parameter read below.
        if (typeElement is ElementType elementType)
        {
            var typeNameFamily = SafeTrim(() => elementType.FamilyName);
            if (IsMeaningfulName(typeNameFamily))
            {
                return typeNameFamily;
            }
        }

        if (typeElement is not null)
        {
            var typeFamilyName = ReadNamedParameter(typeElement, "Family Name");
            if (IsMeaningfulName(typeFamilyName))
            {
                return typeFamilyName;
            }
        }

        return null;
    }

    private static long? SafeTypeIdValue(FabricationPart fabricationPart)
    {
        try
        {
            return fabricationPart.GetTypeId().GetIdValue();
        }
        catch
        {
            return null;
        }
    }

    public static string? ResolveFittingDescription(FabricationPart fabricationPart)
    {
        var typeElement = ResolveTypeElement(fabricationPart);
        if (typeElement is null)
        {
            return null;
        }

        var displayName = ReadNamedParameter(typeElement, "Fabrication Fitting Description");
        return IsMeaningfulName(displayName) ? displayName : null;
    }

    /// <summary>
    /// Any exception from the document lookup or the type-id read becomes null, so callers need
    /// only a null check.
    /// </summary>
    public static Element? ResolveTypeElement(FabricationPart fabricationPart)
    {
        try
        {
            return fabricationPart.Document.GetElement(fabricationPart.GetTypeId());
        }
        catch
        {
            return null;
        }
    }

    private static string? SafeTrim(Func<string?> read)
    {
        try
        {
            return read()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadNamedParameter(Element element, string parameterName)
    {
        try
        {
            var parameter = element.LookupParameter(parameterName);
            if (parameter is null)
            {
                return null;
            }

            // An empty string from AsString is not null and is returned as is; AsValueString is
            // used only when AsString yields null, as it does for parameters that do not store
            // text.
            var stringValue = parameter.AsString()?.Trim();
            return stringValue ?? parameter.AsValueString()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static bool IsMeaningfulName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (string.Equals(value, "Default", StringComparison.OrdinalIgnoreCase))
        {
            // A placeholder "Default" name does not identify a family.
            return false;
        }

        return !IsNumericOnly(value);
    }

    /// <summary>
    /// True only for at least one digit with nothing but digits and whitespace: "12 34" counts as
    /// numeric, while "12A" does not.
    /// </summary>
    private static bool IsNumericOnly(string value)
    {
        var hasDigit = false;
        foreach (var ch in value)
        {
            if (char.IsDigit(ch))
            {
                hasDigit = true;
                continue;
            }

            if (!char.IsWhiteSpace(ch))
            {
                return false;
            }
        }

        return hasDigit;
    }
}
