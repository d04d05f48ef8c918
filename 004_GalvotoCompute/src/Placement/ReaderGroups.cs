using System.Collections.Generic;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;

namespace Galvoto.Compute.Placement;

/// <summary>
/// Maps each <see cref="ElementGroup"/> to the reader group that reads it.
/// </summary>
internal static class ReaderGroups
{
    /// <summary>
    /// Groups not listed here, including any added later, map to ReaderGroup.None.
    /// </summary>
    internal static ReaderGroup Of(ElementGroup group) =>
        group switch
        {
            ElementGroup.Duct or ElementGroup.FabricationDuct => ReaderGroup.Duct,
            ElementGroup.FlexDuct => ReaderGroup.FlexDuct,
            ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting => ReaderGroup.DuctFitting,
            ElementGroup.FabricationDuctAccessory or ElementGroup.DuctAccessory => ReaderGroup.DuctAccessory,
            ElementGroup.DuctInsulation => ReaderGroup.DuctInsulation,
            ElementGroup.AirTerminal => ReaderGroup.AirTerminal,
            ElementGroup.MechanicalEquipment or ElementGroup.GenericModel => ReaderGroup.Equipment,
            _ => ReaderGroup.None
        };

    /// <summary>
    /// The elements that can own a tag as rivals, by element id: every element
    /// except unlabelled duct fittings and elements exempt from tag ownership.
    /// </summary>
    internal static Dictionary<ElementKey, ElementGroup> RivalIndex(
        IReadOnlyList<ElementPlacementGeometry> elements)
    {
        // The capacity is sized for the case where every element qualifies.
        Dictionary<ElementKey, ElementGroup> index = new(elements.Count);
        foreach (ElementPlacementGeometry element in elements)
        {
            if (IsUnlabelledDuctFitting(element) ||
                element.Semantics.IsExemptFromTagOwnership)
            {
                continue;
            }

            // A repeated element id overwrites the earlier entry, and the last element's group
            // wins.
            index[element.ElementId] = element.ElementGroup;
        }

        return index;
    }

    /// <summary>
    /// A fitting with no registered definition fails the property pattern on null, so it is not
    /// treated as unlabelled and stays a rival.
    /// </summary>
    private static bool IsUnlabelledDuctFitting(ElementPlacementGeometry element) =>
        (element.ElementGroup is ElementGroup.FabricationDuctFitting or ElementGroup.DuctFitting)
        && InstanceBehaviorRegistry.GetDefinition(element.ElementGroup, element.InstanceName) is
               { SupportedContentTypes.Count: 0 };
}
