using Galvoto.Compute.Configuration;

namespace Galvoto.Revit.ParameterSync;

/// <summary>
/// The own-axis reading of a Revit element, shared by everyone who places an
/// element on a scope's two axes.
/// </summary>
internal static class ParameterSyncScopeAxes
{
    /// <summary>
    /// Where an element's own family and type sit on the two axes - the axes
    /// swap for fabrication, where the item type is primary and the family
    /// secondary.
    /// </summary>
    public static (string PrimaryKey, string SecondaryKey)? Project(
        ParameterSyncRevitElementGroup group,
        string? familyName,
        string? typeName)
    {
        // Without both names the element cannot be placed on either axis.
        if (string.IsNullOrEmpty(familyName) || string.IsNullOrEmpty(typeName))
            return null;

        // Outside fabrication ductwork, family is primary and type secondary.
        if (group != ParameterSyncRevitElementGroup.FabricationDuctwork)
            return (familyName, typeName);

        // Fabrication takes its primary key from the item name in the type name; an element
        // without one cannot be placed.
        var itemType = FabricationTypeNames.TryGetItemName(typeName);
        return itemType is null ? null : (itemType, familyName);
    }

    /// <summary>
    /// The two axes' UI labels - fabrication's swap, because its primary axis
    /// is the item type and its secondary axis the services.
    /// </summary>
    public static (string PrimaryLabel, string SecondaryLabel) Labels(
        ParameterSyncRevitElementGroup group)
        => group == ParameterSyncRevitElementGroup.FabricationDuctwork
            ? ("Item type", "Services")
            : ("Family", "Types");
}
