/*
 * Recognises the Revit built-in categories that can host duct insulation, from either a raw
 * category id or a BuiltInCategory. The plain checks admit duct curves, fittings, accessories and
 * flex duct curves; the family checks narrow this to fittings and accessories.
 */
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Adapters.Geometry;

internal static class DuctInsulationHostCategories
{
    /// <summary>
    /// Held as long so ids read elsewhere as numbers compare directly with the enum values.
    /// </summary>
    internal const long DuctCurvesId = (long)BuiltInCategory.OST_DuctCurves;
    internal const long DuctFittingId = (long)BuiltInCategory.OST_DuctFitting;
    internal const long DuctAccessoryId = (long)BuiltInCategory.OST_DuctAccessory;
    internal const long FlexDuctCurvesId = (long)BuiltInCategory.OST_FlexDuctCurves;

    public static bool IsNativeHostCategoryId(long categoryId) =>
        categoryId == DuctCurvesId ||
        categoryId == DuctFittingId ||
        categoryId == DuctAccessoryId ||
        categoryId == FlexDuctCurvesId;

    /// <summary>
    /// Duct curves and flex duct curves are excluded here.
    /// </summary>
    public static bool IsNativeHostFamilyCategoryId(long categoryId) =>
        categoryId == DuctFittingId || categoryId == DuctAccessoryId;

    /// <summary>
    /// Both enum overloads cast and delegate to the id checks, so each category list is kept in one
    /// place.
    /// </summary>
    public static bool IsNativeHostCategory(BuiltInCategory category) =>
        IsNativeHostCategoryId((long)category);

    public static bool IsNativeHostFamilyCategory(BuiltInCategory category) =>
        IsNativeHostFamilyCategoryId((long)category);
}
