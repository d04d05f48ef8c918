/*
 * Turns stable enum and instance names into UI labels. Each public entry point trims its input,
 * looks it up in a hand-written table (a switch for groups and content types, a dictionary for
 * instance names), and falls back to SplitPascal for anything unlisted, so new enum members still
 * get a readable label. The string overloads also accept names that do not parse as enums, and the
 * Format methods join a group label with an instance or content label using " / ".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Galvoto.Compute.Configuration;

/// <summary>
/// Human-readable labels for the compatibility enum names carried in identity and metadata.
/// Keep the stable names for APIs, sorting, and persistence; show these labels in consumer UI.
/// </summary>
public static class CatalogDisplayNames
{
    /// <summary>
    /// Listed members get fixed labels, some of them pluralised ("Duct Fittings"). Any other
    /// member, including a numeric value cast to ElementGroup with no name, is labelled by running
    /// its ToString text through SplitPascal.
    /// </summary>
    public static string ForGroup(ElementGroup group) => group switch
    {
        ElementGroup.Duct => "Duct",
        ElementGroup.FabricationDuct => "Fabrication Duct",
        ElementGroup.FabricationDuctFitting => "Fabrication Duct Fittings",
        ElementGroup.FabricationDuctAccessory => "Fabrication Duct Accessories",
        ElementGroup.FlexDuct => "Flex Duct",
        ElementGroup.DuctFitting => "Duct Fittings",
        ElementGroup.DuctAccessory => "Duct Accessories",
        ElementGroup.AirTerminal => "Air Terminals",
        ElementGroup.MechanicalEquipment => "Mechanical Equipment",
        ElementGroup.GenericModel => "Generic Model",
        ElementGroup.DuctInsulation => "Duct Insulation",
        ElementGroup.Pipe => "Pipe",
        ElementGroup.PipeFitting => "Pipe Fittings",
        ElementGroup.PipeAccessory => "Pipe Accessories",
        ElementGroup.PipeInsulation => "Pipe Insulation",
        _ => SplitPascal(group.ToString())
    };

    /// <summary>
    /// Blank or whitespace input yields an empty string, which the Format methods use to drop that
    /// side. Parsing is case-sensitive, so "FlexDuct" becomes "Flex Duct" while "duct" is not
    /// matched and comes back unchanged from SplitPascal. A numeric string also parses, because
    /// Enum.TryParse accepts underlying values.
    /// </summary>
    public static string ForGroup(string elementGroupName)
    {
        if (string.IsNullOrWhiteSpace(elementGroupName)) return string.Empty;
        var trimmed = elementGroupName.Trim();
        return Enum.TryParse<ElementGroup>(trimmed, ignoreCase: false, out var group)
            ? ForGroup(group)
            : SplitPascal(trimmed);
    }

    /// <summary>
    /// The label comes from the instance name alone, through the shared dictionary with a
    /// SplitPascal fallback.
    /// </summary>
    public static string ForInstance(ElementGroup group, string instanceName)
        => ResolveInstanceLabel(instanceName);

    public static string ForInstance(string elementGroupName, string instanceName)
        => ResolveInstanceLabel(instanceName);

    /// <summary>
    /// Ordinal, case-sensitive lookup from instance name to label. Entries are set through indexer
    /// assignment, so a name listed twice keeps its last value instead of throwing when the type
    /// initializes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> InstanceLabelsByName = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["StraightRectangular"] = "Rectangular Duct",
        ["StraightRound"] = "Round Duct",
        ["StraightOval"] = "Oval Duct",
        ["Round"] = "Round Flex Duct",
        ["ElbowRadius"] = "Radius Elbow",
        ["ElbowMitered"] = "Mitered Elbow",
        ["Tee"] = "Tee",
        ["Wye"] = "Wye",
        ["Transition"] = "Transition",
        ["Cap"] = "Cap",
        ["Cross"] = "Cross",
        ["Tap"] = "Tap",
        ["Union"] = "Union",
        ["Damper"] = "Damper",
        ["Silencer"] = "Silencer",
        ["AccessDoor"] = "Access Door",
        ["FlexConnector"] = "Flex Connector",
        ["Diffuser"] = "Diffuser",
        ["LinearSlotDiffuser"] = "Linear Slot Diffuser",
        ["Grille"] = "Grille",
        ["Unclassified"] = "Unclassified",
        ["General"] = "General",
        ["WallPenetration"] = "Wall Penetration",
        ["Tundish"] = "Tundish",
        ["Sensor"] = "Sensor",
        ["Elbow"] = "Elbow",
        ["Wye"] = "Wye",
        ["Coupling"] = "Coupling",
        ["Valve"] = "Valve",
        ["DuctInsulation"] = "Duct Insulation",
        ["Pipe"] = "Pipe",
        ["PipeInsulation"] = "Pipe Insulation",
        ["General"] = "General"
    };

    /// <summary>
    /// Inserts a space before an uppercase letter, other than the first character, when the letter
    /// before it or the letter after it is lowercase, which keeps acronyms together. Example: in
    /// "HVACUnit" no space goes inside "HVAC" because its neighbours are uppercase, then a space
    /// goes before "U" because "n" follows, giving "HVAC Unit". Digits never start a split. Null or
    /// empty input returns an empty string.
    /// </summary>
    internal static string SplitPascal(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // Leaves room for a few inserted spaces; the builder grows past this when needed.
        var output = new StringBuilder(value.Length + 8);
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            if (i > 0 && char.IsUpper(ch))
            {
                bool previousLower = char.IsLower(value[i - 1]);
                bool nextLower = i + 1 < value.Length && char.IsLower(value[i + 1]);
                if (previousLower || nextLower) output.Append(' ');
            }

            output.Append(ch);
        }

        return output.ToString();
    }

    /// <summary>
    /// Human-readable label for a content type. Keeps the stable enum names for persistence/API compatibility.
    /// </summary>
    public static string ForContentType(ContentType contentType) => contentType switch
    {
        ContentType.Size => "Size",
        ContentType.Identifier => "Identifier",
        ContentType.Number => "Number",
        ContentType.SystemAbbreviation => "System Abbreviation",
        ContentType.Elevation => "Elevation",
        ContentType.Airflow => "Airflow",
        ContentType.InsulationType => "Insulation Type",
        ContentType.InsulationThickness => "Insulation Thickness",
        ContentType.LiningThickness => "Lining Thickness",
        ContentType.FireRating => "Fire Rating",
        ContentType.ModelType => "Model Type",
        ContentType.ConnectionSizes => "Connection Sizes",
        ContentType.TransitionType => "Transition Type",
        ContentType.Velocity => "Velocity",
        ContentType.Length => "Length",
        ContentType.Angle => "Angle",
        ContentType.BendRadius => "Bend Radius",
        ContentType.TopExtension => "Top Extension",
        ContentType.BottomExtension => "Bottom Extension",
        ContentType.Throat => "Throat",
        ContentType.ShoulderLength => "Shoulder Length",
        ContentType.DamperPosition => "Damper Position",
        ContentType.Slope => "Slope",
        ContentType.LiningIndicator => "Lining Indicator",
        ContentType.MinOutdoorAir => "Min Outdoor Air",
        ContentType.AccessDoorIndicator => "Access Door Indicator",
        ContentType.SystemName => "System Name",
        ContentType.AirTerminalType => "Air Terminal Type",
        _ => SplitPascal(contentType.ToString())
    };

    /// <summary>
    /// Uses the same trimming, case-sensitive parse and SplitPascal fallback as the string overload
    /// of ForGroup.
    /// </summary>
    public static string ForContentType(string contentTypeName)
    {
        if (string.IsNullOrWhiteSpace(contentTypeName)) return string.Empty;
        var t = contentTypeName.Trim();
        return Enum.TryParse<ContentType>(t, ignoreCase: false, out var ct) ? ForContentType(ct) : SplitPascal(t);
    }

    /// <summary>Compound display string like "Duct / Round". Good for grid group headers.</summary>
    public static string FormatGroupInstance(ElementGroup group, string instanceName)
        => $"{ForGroup(group)} / {ForInstance(group, instanceName)}";

    /// <summary>
    /// An empty side is dropped so no separator dangles: ("", "Tee") gives "Tee", ("Duct", "")
    /// gives "Duct", and ("Duct", "StraightRound") gives "Duct / Round Duct".
    /// </summary>
    public static string FormatGroupInstance(string elementGroupName, string instanceName)
    {
        var g = ForGroup(elementGroupName);
        var i = ForInstance(elementGroupName, instanceName);
        return string.IsNullOrEmpty(g) ? i : string.IsNullOrEmpty(i) ? g : $"{g} / {i}";
    }

    /// <summary>Compound "Group / ContentType" label for compact multi-row selections.</summary>
    public static string FormatGroupContent(string elementGroupName, string contentTypeName)
    {
        // Example: ("PipeFitting", "BendRadius") gives "Pipe Fittings / Bend Radius"; blank input
        // on either side leaves only the other label.
        var g = ForGroup(elementGroupName);
        var c = ForContentType(contentTypeName);
        return string.IsNullOrEmpty(g) ? c : string.IsNullOrEmpty(c) ? g : $"{g} / {c}";
    }

    /// <summary>
    /// Shared by both ForInstance overloads. Whitespace-only names give an empty label, and an
    /// unlisted name such as "ReturnPlenum" falls back to "Return Plenum".
    /// </summary>
    private static string ResolveInstanceLabel(string instanceName)
    {
        if (string.IsNullOrWhiteSpace(instanceName)) return string.Empty;
        var trimmed = instanceName.Trim();
        return InstanceLabelsByName.TryGetValue(trimmed, out var label) ? label : SplitPascal(trimmed);
    }
}
