using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Pipeline;
using Galvoto.Revit.Fabrication;
using Galvoto.Revit.Adapters.Families;
using Galvoto.Revit.Runtime;

using Galvoto.Compute;

namespace Galvoto.Revit.Pipeline
{
    /// <summary>
    /// Revit-backed implementation of <see cref="IRevitDataBuilder"/>: translates Revit
    /// <c>Element</c>s into contract records for the calculation engine.
    /// </summary>
    public sealed partial class RevitDataBuilder : IRevitDataBuilder
    {
        internal static class ElementGroupResolver
        {
            /// <summary>
            /// Fabrication ductwork shares the Ducts group with ordinary ducts, so ClassifyDuct
            /// must handle both FabricationPart and Duct. Categories missing from this map get no
            /// group and are not tracked.
            /// </summary>
            private static readonly IReadOnlyDictionary<BuiltInCategory, ElementGroup> CategoryToGroup =
                new Dictionary<BuiltInCategory, ElementGroup>
                {
                    [BuiltInCategory.OST_DuctCurves] = ElementGroup.Duct,
                    [BuiltInCategory.OST_FabricationDuctwork] = ElementGroup.Duct,
                    [BuiltInCategory.OST_FlexDuctCurves] = ElementGroup.FlexDuct,
                    [BuiltInCategory.OST_DuctFitting] = ElementGroup.DuctFitting,
                    [BuiltInCategory.OST_DuctAccessory] = ElementGroup.DuctAccessory,
                    [BuiltInCategory.OST_DuctTerminal] = ElementGroup.AirTerminal,
                    [BuiltInCategory.OST_MechanicalEquipment] = ElementGroup.MechanicalEquipment,
                    [BuiltInCategory.OST_PipeCurves] = ElementGroup.Pipe,
                    [BuiltInCategory.OST_DuctInsulations] = ElementGroup.DuctInsulation,
                    [BuiltInCategory.OST_PipeFitting] = ElementGroup.PipeFitting,
                    [BuiltInCategory.OST_PipeAccessory] = ElementGroup.PipeAccessory,
                    [BuiltInCategory.OST_PipeInsulations] = ElementGroup.PipeInsulation,
                    [BuiltInCategory.OST_GenericModel] = ElementGroup.GenericModel
                };

            /// <summary>
            /// Resolves an <see cref="ElementGroup"/> for any Revit element based on its BuiltInCategory.
            /// Returns <c>null</c> for element categories the pipeline does not track.
            /// </summary>
            public static ElementGroup? GetGroup(Element element)
            {
                ElementId? catId = element.Category?.Id;
                // An element with no category has no group.
                if (catId == null)
                {
                    return null;
                }

                foreach ((BuiltInCategory category, ElementGroup group) in CategoryToGroup)
                {
                    // A built-in category's element id value equals its BuiltInCategory enum
                    // value, so the id can be compared with the enum cast to long. Keys are
                    // unique, so scan order never changes the result.
                    if (catId.GetIdValue() == (long)category)
                    {
                        return group;
                    }
                }

                return null;
            }
        }

        internal static class NameResolver
        {
            /// <summary>
            /// Resolves <c>(familyName, typeName)</c> for any Revit element. Falls back to Revit's
            /// <c>Element.Category.Name</c> when no family name can be read from the element type.
            ///
            /// <para><b>Fabrication parts:</b> the family name is the part's service name and the type
            /// name comes from <see cref="FabricationIdentityNameContext.ResolveIdentityTypeName"/>.</para>
            /// </summary>
            public static (string familyName, string typeName) GetFamilyAndTypeName(
                Element element,
                Document doc,
                FabricationIdentityNameContext? fabricationIdentityContext = null,
                SuccessfulReadCache<long, (string FamilyName, string TypeName)>? typeIdentityCache = null)
            {
                // Fabrication parts skip the element-type lookup and the type cache entirely. An
                // empty service name becomes "Unknown" and a null type name becomes empty.
                if (element is FabricationPart fabricationPart)
                {
                    string typeName = FabricationIdentityNameContext.ResolveIdentityTypeName(
                        fabricationIdentityContext,
                        fabricationPart);

                    string serviceName = FabricationIdentityNameContext.ReadServiceName(fabricationPart);
                    return (serviceName.Length > 0 ? serviceName : "Unknown", typeName ?? string.Empty);
                }

                string familyName = string.Empty;
                string fabricationTypeName = string.Empty;
                ElementId typeId = element.GetTypeId();

                // An id value of -1 is the invalid element id, so elements without a type go
                // straight to the category-name fallback.
                if (typeId != null && typeId.GetIdValue() != -1)
                {
                    long typeIdValue = typeId.GetIdValue();

                    // The cache is keyed by type id value, so every instance of one type reads the
                    // type only once.
                    if (typeIdentityCache != null
                        && typeIdentityCache.TryGetValue(typeIdValue, out var cachedIdentity))
                    {
                        (familyName, fabricationTypeName) = cachedIdentity;
                    }
                    else if (doc.GetElement(typeId) is ElementType revitType)
                    {
                        (familyName, fabricationTypeName) = RevitTypeNames.Identity(revitType);
                        // Only a successful read is stored. When the type id does not resolve to
                        // an ElementType, nothing is cached and the family name stays empty.
                        typeIdentityCache?.Store(
                            typeIdValue,
                            (familyName, fabricationTypeName));
                    }
                }

                // The family name falls back to the category name, then to "Unknown". The type
                // name stays empty in that case, so only a catch-all mapping can match.
                if (string.IsNullOrEmpty(familyName))
                {
                    familyName = element.Category?.Name ?? "Unknown";
                }

                return (familyName, fabricationTypeName);
            }

            /// <summary>
            /// Resolves the instance-parameter name the output pipeline stamps for an element.
            /// A fabrication part that is not a straight takes only an exact
            /// <c>(group, family, type)</c> mapping match, then the classifier. Every other element
            /// takes the mapping match with the <c>(group, family, *)</c> catch-all, then the classifier.
            /// </summary>
            /// <param name="group">The element's dispatch group.</param>
            /// <param name="familyName">The element's resolved taggable family name.</param>
            /// <param name="typeName">The element's resolved taggable type name.</param>
            /// <param name="element">The Revit element being resolved.</param>
            /// <param name="mappingIndex">Configured instance-parameter mapping index, or <c>null</c>.</param>
            /// <returns>The resolved instance-parameter name, or <c>"Unclassified"</c> when nothing matches.</returns>
            public static string ResolveResolvedInstanceName(
                ElementGroup group,
                string familyName,
                string typeName,
                Element element,
                IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping>? mappingIndex)
            {
                // Non-straight fabrication parts never consult the (group, family, "*") catch-all,
                // so a family-wide mapping cannot override the classifier for them. Only an exact
                // type match wins.
                if (element is FabricationPart fabricationPart && !fabricationPart.IsAStraight())
                {
                    string? exactMapped = LookupExactFromMapping(group, familyName, typeName, mappingIndex);
                    if (exactMapped != null)
                    {
                        return exactMapped;
                    }

                    // A null classification becomes the "Unclassified" sentinel.
                    return ElementClassifier.Classify(element, group) ?? "Unclassified";
                }

                // Straights and non-fabrication elements try the exact key first, then the
                // catch-all, then the classifier.
                string? mapped = LookupFromMapping(group, familyName, typeName, mappingIndex);
                if (mapped != null)
                {
                    return mapped;
                }

                return ElementClassifier.Classify(element, group) ?? "Unclassified";
            }

            /// <summary>
            /// Resolves the mapped instance-parameter name for a tagging element. Looks up the
            /// configured mapping index for an exact match and falls back to the
            /// <c>(group, family, *)</c> catch-all; returns <c>null</c> when no mapping applies.
            /// </summary>
            /// <param name="group">The element's dispatch group.</param>
            /// <param name="familyName">The element's resolved taggable family name.</param>
            /// <param name="typeName">The element's resolved taggable type name.</param>
            /// <param name="mappingIndex">Configured instance-parameter mapping index, or <c>null</c>.</param>
            /// <returns>The mapped instance-parameter name, or <c>null</c> when none matches.</returns>
            public static string? ResolveMappedInstanceName(
                ElementGroup group,
                string familyName,
                string typeName,
                IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping>? mappingIndex)
            {
                // This is the same exact-then-catch-all lookup without the classifier fallback, so
                // null here means nothing is configured.
                return LookupFromMapping(group, familyName, typeName, mappingIndex);
            }

            /// <summary>
            /// Checks the configured instance-parameter mapping for an exact
            /// <c>(group, family, type)</c> match, then a <c>(group, family, *)</c> catch-all.
            /// Returns <c>null</c> when no mapping exists or no index is configured.
            /// </summary>
            private static string? LookupFromMapping(
                ElementGroup group,
                string familyName,
                string typeName,
                IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping>? mappingIndex)
            {
                // An empty family name never matches, even when the index has entries.
                if (mappingIndex is null || string.IsNullOrEmpty(familyName))
                {
                    return null;
                }

                if (TryResolve(mappingIndex, group, familyName, typeName, out string? resolved))
                {
                    return resolved;
                }

                // "*" is the literal catch-all type key. It is tried only after the exact type
                // misses, so a type-specific mapping always wins.
                if (TryResolve(mappingIndex, group, familyName, "*", out resolved))
                {
                    return resolved;
                }

                return null;
            }

            /// <summary>
            /// These are the same guards as LookupFromMapping, but with no catch-all step.
            /// </summary>
            private static string? LookupExactFromMapping(
                ElementGroup group,
                string familyName,
                string typeName,
                IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping>? mappingIndex)
            {
                if (mappingIndex is null || string.IsNullOrEmpty(familyName))
                {
                    return null;
                }

                return TryResolve(mappingIndex, group, familyName, typeName, out string? resolved)
                    ? resolved
                    : null;
            }

            /// <summary>
            /// Resolves one <c>(group, family, type)</c> key through the shared lookup.
            /// </summary>
            private static bool TryResolve(
                IReadOnlyDictionary<(ElementGroup Group, string FamilyName, string TypeName), ResolvedMapping> index,
                ElementGroup group,
                string familyName,
                string typeName,
                out string? instanceName)
            {
                if (MappingIndexLookup.TryResolveElementMapping(
                        index, group, familyName, typeName, out ResolvedMapping? mapping))
                {
                    // The shared lookup is expected to return a non-null mapping whenever it
                    // reports success.
                    instanceName = mapping.InstanceName;
                    return true;
                }

                instanceName = null;
                return false;
            }
        }

        /// <summary>
        /// Groups with no case in Classify, such as AirTerminals, PipeAccessories and
        /// DuctInsulations, always classify as null.
        /// </summary>
        internal static class ElementClassifier
        {
            /// <summary>
            /// Classifies an element into a human-readable shape/type name based on its ElementGroup.
            /// </summary>
            public static string? Classify(
                Element element,
                ElementGroup group,
                bool? knownFabricationStraight = null) => group switch
                {
                    ElementGroup.Duct => ClassifyDuct(element),
                    ElementGroup.FabricationDuct => ClassifyFabricationStraight(element, knownFabricationStraight),
                    ElementGroup.FabricationDuctFitting => ClassifyFabricationFitting(element),
                    ElementGroup.FlexDuct => ClassifyFlexDuct(element),
                    ElementGroup.DuctFitting => ClassifyDuctFitting(element),
                    ElementGroup.PipeFitting => ClassifyPipeFitting(element),
                    ElementGroup.Pipe => ClassifyPipe(element),
                    ElementGroup.PipeInsulation => ClassifyPipeInsulation(element),
                    ElementGroup.DuctAccessory => ClassifyDuctAccessory(element),
                    ElementGroup.MechanicalEquipment => ClassifyMechanicalEquipment(element),
                    ElementGroup.GenericModel => ClassifyGenericModel(element),
                    _ => null
                };

            private static string? ClassifyDuct(Element element)
            {
                if (element is FabricationPart fabricationPart)
                {
                    return ClassifyFabricationDuct(fabricationPart);
                }

                if (element is not Duct duct)
                {
                    return null;
                }

                // Only rectangular, round and oval duct types get a name. Any other profile
                // returns null.
                DuctType ductType = duct.DuctType;

                return ductType.Shape switch
                {
                    ConnectorProfileType.Rectangular => "StraightRectangular",
                    ConnectorProfileType.Round => "StraightRound",
                    ConnectorProfileType.Oval => "StraightOval",
                    _ => null
                };
            }

            /// <summary>
            /// Resolves the shape for a fabrication ductwork part: <c>"Tap"</c> for a tap,
            /// the straight shape via <see cref="ClassifyFabricationStraightShape"/> for a straight,
            /// and <c>null</c> for any other part.
            /// </summary>
            /// <param name="fabricationPart">The Revit fabrication part.</param>
            /// <returns>
            /// <c>"Tap"</c>, <c>"StraightRectangular"</c> / <c>"StraightRound"</c> /
            /// <c>"StraightOval"</c>, or <c>null</c> when the part is neither.
            /// </returns>
            private static string? ClassifyFabricationDuct(FabricationPart fabricationPart)
            {
                // The tap check runs before the straight check, so a tap is reported as "Tap"
                // whether or not it is also a straight.
                if (fabricationPart.IsATap())
                {
                    return "Tap";
                }

                // Non-straight, non-tap fabrication parts stay unclassified.
                if (!fabricationPart.IsAStraight())
                {
                    return null;
                }

                return ClassifyFabricationStraightShape(fabricationPart);
            }

            /// <summary>
            /// Classifies a straight weldless (fabrication) duct or pipe part into its shape family.
            /// Returns <c>null</c> when the element is not a straight fabrication part or has no
            /// valid connector data.
            /// </summary>
            private static string? ClassifyFabricationStraight(
                Element element,
                bool? knownFabricationStraight = null)
            {
                if (element is not FabricationPart fabricationPart)
                {
                    return null;
                }

                try
                {
                    // A caller that already knows the straight flag can pass it to skip the Revit
                    // call. A known false returns null without touching the part.
                    bool isStraight = knownFabricationStraight ?? fabricationPart.IsAStraight();
                    if (!isStraight)
                    {
                        return null;
                    }

                    return ClassifyFabricationStraightShape(fabricationPart);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // FabricationPart.IsAStraight throws for parts it cannot evaluate; treat those as unclassified.
                    return null;
                }
            }

            private static string? ClassifyFabricationFitting(Element element)
            {
                return null;
            }

            /// <summary>
            /// Shape classification for a straight weldless (fabrication) part. Reads connector data
            /// once and resolves the duct shape (Rectangular / Round / Oval) via
            /// <see cref="ResolveFabricationDuctDimensions"/>.
            /// </summary>
            /// <param name="fabricationPart">The Revit fabrication part.</param>
            /// <returns>
            /// <c>"StraightOval"</c>, <c>"StraightRectangular"</c>, or <c>"StraightRound"</c> when
            /// the part's connector data classifies it; otherwise <c>null</c>.
            /// </returns>
            private static string? ClassifyFabricationStraightShape(FabricationPart fabricationPart)
            {
                // When the connector data cannot be read, the part stays unclassified.
                if (!ConnectorExtractor.TryReadClassificationConnectorData(
                        fabricationPart,
                        out bool isOval,
                        out (double? Width, double? Height, double? Diameter) connectorData))
                {
                    return null;
                }

                // Oval is checked before dimensions, so an oval part is "StraightOval" even if
                // width and height were also read.
                if (isOval)
                {
                    return "StraightOval";
                }

                (double? width, double? height, double? diameter) = ResolveFabricationDuctDimensions(fabricationPart, connectorData);

                // Rectangular needs both width and height and takes precedence over a diameter.
                // For example, width 12 and height 8 give "StraightRectangular". Width 12, no
                // height and diameter 10 give "StraightRound".
                if (width.HasValue && height.HasValue)
                {
                    return "StraightRectangular";
                }

                if (diameter.HasValue)
                {
                    return "StraightRound";
                }

                return null;
            }

            private static string? ClassifyFlexDuct(Element element)
            {
                if (element is not FlexDuct flexDuct)
                {
                    return null;
                }

                FlexDuctType ductType = flexDuct.FlexDuctType;

                // Only round flex ducts are named. Any other profile returns null.
                return ductType.Shape == ConnectorProfileType.Round
                    ? "Round"
                    : null;
            }

            private static string? ClassifyDuctFitting(Element element)
            {
                if (element is not FamilyInstance instance)
                {
                    return null;
                }

                if (instance.MEPModel is not MechanicalFitting fitting)
                {
                    return null;
                }

                PartType partType = fitting.PartType;

                // Variants fold into shared names. LateralTee becomes "Tee", Pants becomes "Wye",
                // LateralCross becomes "Cross", and all tap and spud types become "Tap". A duct
                // Union stays "Union", while the pipe classifier maps it to "Coupling".
                return partType switch
                {
                    PartType.Elbow => ClassifyDuctElbow(fitting),
                    PartType.Tee => "Tee",
                    PartType.LateralTee => "Tee",
                    PartType.Wye => "Wye",
                    PartType.Pants => "Wye",
                    PartType.Cross => "Cross",
                    PartType.LateralCross => "Cross",
                    PartType.Transition => "Transition",
                    PartType.Cap => "Cap",
                    PartType.TapAdjustable => "Tap",
                    PartType.TapPerpendicular => "Tap",
                    PartType.SpudAdjustable => "Tap",
                    PartType.SpudPerpendicular => "Tap",
                    PartType.Union => "Union",
                    _ => null
                };
            }

            /// <summary>
            /// Duct elbows are left unclassified; the caller falls back to the
            /// <c>unclassified</c> sentinel.
            /// </summary>
            private static string? ClassifyDuctElbow(MechanicalFitting fitting)
            {
                return null;
            }

            private static string? ClassifyPipeFitting(Element element)
            {
                if (element is not FamilyInstance instance)
                {
                    return null;
                }

                if (instance.MEPModel is not MechanicalFitting fitting)
                {
                    return null;
                }

                PartType partType = fitting.PartType;

                // Unlike duct elbows, pipe elbows are classified as "Elbow". Both Union and
                // PipeMechanicalCoupling report as "Coupling".
                return partType switch
                {
                    PartType.Elbow => "Elbow",
                    PartType.Tee => "Tee",
                    PartType.LateralTee => "Tee",
                    PartType.Wye => "Wye",
                    PartType.Pants => "Wye",
                    PartType.Cross => "Cross",
                    PartType.LateralCross => "Cross",
                    PartType.Transition => "Transition",
                    PartType.Cap => "Cap",
                    PartType.Union => "Coupling",
                    PartType.PipeMechanicalCoupling => "Coupling",
                    _ => null
                };
            }

            private static string? ClassifyDuctAccessory(Element element)
            {
                // Only accessories whose MEP model is a MechanicalFitting with the Damper part
                // type are named. Everything else returns null.
                if (element is FamilyInstance instance
                    && instance.MEPModel is MechanicalFitting accessoryModel
                    && accessoryModel.PartType == PartType.Damper)
                {
                    return "Damper";
                }

                return null;
            }

            private static string? ClassifyPipe(Element element)
            {
                if (element is not HostObject || element is not Pipe)
                {
                    return null;
                }

                // Only Pipe instances reach this point.
                return "Pipe";
            }

            private static string? ClassifyPipeInsulation(Element element)
            {
                if (element is not InsulationLiningBase)
                {
                    return null;
                }

                // Any insulation element reaching this method is reported as "PipeInsulation". It
                // is only dispatched here for the PipeInsulations group.
                return "PipeInsulation";
            }

            private static string? ClassifyMechanicalEquipment(Element element)
            {
                if (element is not FamilyInstance instance)
                {
                    return null;
                }

                // A missing symbol yields empty names, which contain no token, so the result is
                // null.
                string familyName = instance.Symbol?.FamilyName ?? string.Empty;
                string typeName = instance.Symbol?.Name ?? string.Empty;

                // A match in either the family or the type name is enough. For example, a family
                // named "Room Sensor" with type "Standard" still classifies as "Sensor".
                if (!ContainsSensorToken(familyName) && !ContainsSensorToken(typeName))
                {
                    return null;
                }

                return "Sensor";
            }

            private static string? ClassifyGenericModel(Element element)
            {
                return null;
            }

            /// <summary>
            /// This is a case-insensitive ordinal substring test, so "SENSOR", "Sensors" and
            /// "CO2Sensor" all match.
            /// </summary>
            private static bool ContainsSensorToken(string value) =>
                value.IndexOf(
                    "sensor",
                    StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Per-collector accumulation buffers for tagging elements; <see cref="TotalCount"/>
        /// sums the per-list counts.
        /// </summary>
        private sealed class TaggingDataAccumulator
        {
            public List<RawDuctSegment> DuctSegments { get; } = new();
            public List<RawAirTerminal> AirTerminals { get; } = new();
            public List<RawMechanicalEquipment> MechanicalEquipment { get; } = new();
            public List<RawGenericModel> GenericModels { get; } = new();
            public List<RawDuctFitting> DuctFittings { get; } = new();
            public List<RawDuctAccessory> DuctAccessories { get; } = new();
            public List<RawPipeSegment> PipeSegments { get; } = new();
            public List<RawPipeFitting> PipeFittings { get; } = new();
            public List<RawPipeAccessory> PipeAccessories { get; } = new();
            public List<RawFlexDuct> FlexDucts { get; } = new();

            /// <summary>
            /// The sum is recomputed from the ten lists on every read, so it always reflects the
            /// current buffer contents.
            /// </summary>
            public int TotalCount =>
                DuctSegments.Count
                + AirTerminals.Count
                + MechanicalEquipment.Count
                + GenericModels.Count
                + DuctFittings.Count
                + DuctAccessories.Count
                + PipeSegments.Count
                + PipeFittings.Count
                + PipeAccessories.Count
                + FlexDucts.Count;
        }

        /// <summary>
        /// Per-bridge-target accumulation buffer for topology bridge targets.
        /// </summary>
        private sealed class TopologyBridgeAccumulator
        {
            /// <summary>
            /// These are the five bridge-target kinds. There is no total here, unlike
            /// TaggingDataAccumulator.
            /// </summary>
            public List<RawDuctFitting> DuctFittings { get; } = new();
            public List<RawDuctAccessory> DuctAccessories { get; } = new();
            public List<RawPipeFitting> PipeFittings { get; } = new();
            public List<RawPipeAccessory> PipeAccessories { get; } = new();
            public List<RawMechanicalEquipment> MechanicalEquipment { get; } = new();
        }
    }
}
