using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Compute.Emz;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Emz;

/// <summary>
/// Maps a host's category to its trade. Revit-coupled, so it lives on the adapter side and hands the role a plain
/// <see cref="EmzTrade"/>: the fixed lists below are built once and read-only afterwards.
/// </summary>
internal sealed class RevitTradeClassifier
{
    // Built once on first use.
    private static readonly Dictionary<string, EmzTrade> TradeByBuiltInName = Build();

    /// <summary>
    /// Keyed by the id of the category passed in, not its root, so each subcategory gets its own
    /// entry with its root's trade.
    /// </summary>
    private readonly Dictionary<long, EmzTrade> _cache = new();

    /// <summary>
    /// The trade of the given element's category. A null category is its own trade rather than some trade by default.
    /// </summary>
    public EmzTrade Classify(Category? category)
    {
        // A null category is not cached, since there is no id to key it by.
        if (category is null)
        {
            return EmzTrade.Other;
        }

        long id = category.Id.GetIdValue();
        if (_cache.TryGetValue(id, out EmzTrade cached))
        {
            return cached;
        }

        EmzTrade trade = ClassifyUncached(category);
        _cache[id] = trade;
        return trade;
    }

    /// <summary>Climbs to the root first: a subcategory's trade is its parent's.</summary>
    private static EmzTrade ClassifyUncached(Category category)
    {
        Category root = category;
        while (root.Parent is { } parent)
        {
            root = parent;
        }

        // The category type is read from the root, so a subcategory of an annotation category
        // classifies as Annotation.
        if (root.CategoryType == CategoryType.Annotation)
        {
            return EmzTrade.Annotation;
        }

        // Root categories that are neither annotation nor model map to Unknown, not Other.
        if (root.CategoryType != CategoryType.Model)
        {
            return EmzTrade.Other;
        }

        // Only built-in categories carry negative ids within Int32's range: any other id is never cast into a match
        // against a trade it was not built for.
        long idValue = root.Id.GetIdValue();
        // Only ids from int.MinValue to -1 are cast. A positive id such as 12345 is not a built-in
        // category and maps straight to Other.
        if (idValue < int.MinValue || idValue >= 0)
        {
            return EmzTrade.Other;
        }

        // A negative value with no enum member yields a numeric string, which matches no key and
        // falls back to Other.
        string name = ((BuiltInCategory)(int)idValue).ToString();
        return TradeByBuiltInName.TryGetValue(name, out EmzTrade trade) ? trade : EmzTrade.Other;
    }

    private static Dictionary<string, EmzTrade> Build()
    {
        // Keys come from nameof, so an ordinal match against the enum's ToString name is enough.
        var map = new Dictionary<string, EmzTrade>(StringComparer.Ordinal);
        Add(EmzTrade.Mechanical,
        [
            nameof(BuiltInCategory.OST_DuctCurves), nameof(BuiltInCategory.OST_DuctFitting),
            nameof(BuiltInCategory.OST_DuctAccessory), nameof(BuiltInCategory.OST_DuctTerminal),
            nameof(BuiltInCategory.OST_MechanicalEquipment), nameof(BuiltInCategory.OST_FlexDuctCurves),
            nameof(BuiltInCategory.OST_DuctInsulations), nameof(BuiltInCategory.OST_DuctLinings),
            nameof(BuiltInCategory.OST_FabricationDuctwork), nameof(BuiltInCategory.OST_PlaceHolderDucts),
            nameof(BuiltInCategory.OST_MechanicalControlDevices), nameof(BuiltInCategory.OST_MechanicalEquipmentSet)
        ]);
        Add(EmzTrade.Plumbing,
        [
            nameof(BuiltInCategory.OST_PipeCurves), nameof(BuiltInCategory.OST_PipeFitting),
            nameof(BuiltInCategory.OST_PipeAccessory), nameof(BuiltInCategory.OST_FlexPipeCurves),
            nameof(BuiltInCategory.OST_PipeInsulations), nameof(BuiltInCategory.OST_PlumbingFixtures),
            nameof(BuiltInCategory.OST_PlumbingEquipment), nameof(BuiltInCategory.OST_Sprinklers),
            nameof(BuiltInCategory.OST_FabricationPipework), nameof(BuiltInCategory.OST_PlaceHolderPipes),
            nameof(BuiltInCategory.OST_FireProtection)
        ]);
        Add(EmzTrade.Electrical,
        [
            nameof(BuiltInCategory.OST_CableTray), nameof(BuiltInCategory.OST_CableTrayFitting),
            nameof(BuiltInCategory.OST_CableTrayRun), nameof(BuiltInCategory.OST_Conduit),
            nameof(BuiltInCategory.OST_ConduitFitting), nameof(BuiltInCategory.OST_ConduitRun),
            nameof(BuiltInCategory.OST_ElectricalEquipment), nameof(BuiltInCategory.OST_ElectricalFixtures),
            nameof(BuiltInCategory.OST_LightingFixtures), nameof(BuiltInCategory.OST_LightingDevices),
            nameof(BuiltInCategory.OST_CommunicationDevices), nameof(BuiltInCategory.OST_DataDevices),
            nameof(BuiltInCategory.OST_FireAlarmDevices), nameof(BuiltInCategory.OST_SecurityDevices),
            nameof(BuiltInCategory.OST_NurseCallDevices), nameof(BuiltInCategory.OST_TelephoneDevices),
            nameof(BuiltInCategory.OST_AudioVisualDevices), nameof(BuiltInCategory.OST_FabricationContainment),
            nameof(BuiltInCategory.OST_Wire)
        ]);
        Add(EmzTrade.Structure,
        [
            nameof(BuiltInCategory.OST_StructuralColumns), nameof(BuiltInCategory.OST_StructuralFraming),
            nameof(BuiltInCategory.OST_StructuralFoundation), nameof(BuiltInCategory.OST_StructuralTruss),
            nameof(BuiltInCategory.OST_StructuralStiffener), nameof(BuiltInCategory.OST_Rebar),
            nameof(BuiltInCategory.OST_AreaRein), nameof(BuiltInCategory.OST_PathRein),
            nameof(BuiltInCategory.OST_FabricReinforcement), nameof(BuiltInCategory.OST_StructConnections),
            nameof(BuiltInCategory.OST_StructuralFramingSystem)
        ]);
        return map;

        void Add(EmzTrade trade, string[] names)
        {
            foreach (string name in names)
            {
                // A name listed under two trades keeps the trade added last.
                map[name] = trade;
            }
        }
    }
}
