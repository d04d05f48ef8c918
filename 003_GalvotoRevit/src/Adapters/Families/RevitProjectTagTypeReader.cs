/*
 * Reads candidate tag types per ElementGroup from the active UI document by delegating to
 * RevitLoadedFamilyReader and returning its TagTypesByGroup. The single-group overload wraps the
 * batch overload. GetTagCategories maps each group to the tag category used for it.
 */
using Autodesk.Revit.DB;
using Galvoto.Compute.Configuration;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Adapters.Families;

/// <summary>Revit-backed tag type reader implementation.</summary>
public sealed class RevitProjectTagTypeReader : IProjectTagTypeReader
{
    private readonly IRevitContextAccessor _contextAccessor;

    /// <summary>
    /// Creates a new Revit tag type reader.
    /// </summary>
    public RevitProjectTagTypeReader(IRevitContextAccessor contextAccessor) => _contextAccessor = contextAccessor;

    /// <inheritdoc />
    public IReadOnlyList<ProjectTagType> Read(ElementGroup group)
    {
        // Falls back to an empty list when the batch dictionary has no key for the group.
        return Read([group]).TryGetValue(group, out var tagTypes) ? tagTypes : [];
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<ElementGroup, IReadOnlyList<ProjectTagType>> Read(
        IReadOnlyList<ElementGroup> groups)
    {
        // The document comes from the active UI document, so when no UI document is open, every
        // requested group maps to an empty list.
        var doc = _contextAccessor.GetRequiredContext().UiApplication.ActiveUIDocument?.Document;
        if (doc == null)
            return groups.Distinct().ToDictionary(
                group => group,
                _ => (IReadOnlyList<ProjectTagType>)[]);

        var loaded = RevitLoadedFamilyReader.Read(doc, groups);
        return loaded.TagTypesByGroup;
    }

    internal static IReadOnlyList<BuiltInCategory> GetTagCategories(ElementGroup group)
    {
        // Any group not listed here yields an empty list. The three fabrication duct groups share
        // the fabrication ductwork tag category.
        return group switch
        {
            ElementGroup.Duct => [BuiltInCategory.OST_DuctTags],
            ElementGroup.FabricationDuct => [BuiltInCategory.OST_FabricationDuctworkTags],
            ElementGroup.FabricationDuctFitting => [BuiltInCategory.OST_FabricationDuctworkTags],
            ElementGroup.FabricationDuctAccessory => [BuiltInCategory.OST_FabricationDuctworkTags],
            ElementGroup.FlexDuct => [BuiltInCategory.OST_FlexDuctTags],
            ElementGroup.DuctFitting => [BuiltInCategory.OST_DuctFittingTags],
            ElementGroup.DuctAccessory => [BuiltInCategory.OST_DuctAccessoryTags],
            ElementGroup.AirTerminal => [BuiltInCategory.OST_DuctTerminalTags],
            ElementGroup.MechanicalEquipment => [BuiltInCategory.OST_MechanicalEquipmentTags],
            ElementGroup.DuctInsulation => [BuiltInCategory.OST_DuctInsulationsTags],
            ElementGroup.Pipe => [BuiltInCategory.OST_PipeTags],
            ElementGroup.PipeFitting => [BuiltInCategory.OST_PipeFittingTags],
            ElementGroup.PipeAccessory => [BuiltInCategory.OST_PipeAccessoryTags],
            ElementGroup.PipeInsulation => [BuiltInCategory.OST_PipeInsulationsTags],
            _ => []
        };
    }
}
