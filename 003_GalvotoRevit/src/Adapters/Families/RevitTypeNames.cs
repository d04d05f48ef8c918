/*
 * Builds a (family name, type name) pair for an element type, turning a null type or a null name
 * into empty strings so neither part is ever null.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Adapters.Families;

internal static class RevitTypeNames
{
    public static (string FamilyName, string TypeName) Identity(ElementType? type)
    {
        return Identity(type?.FamilyName, type?.Name);
    }

    public static (string FamilyName, string TypeName) Identity(string? familyName, string? typeName)
    {
        return (familyName ?? string.Empty, typeName ?? string.Empty);
    }
}
