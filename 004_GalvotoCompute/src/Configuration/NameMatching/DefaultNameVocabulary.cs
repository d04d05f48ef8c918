using System.Collections.Generic;

namespace Galvoto.Compute.Configuration.NameMatching;

/// <summary>
/// Galvoto's default set of name-matching terms.
/// </summary>
public static class DefaultNameVocabulary
{
    /// <summary>
    /// Content terms, grouped by content type.
    /// </summary>
    private static IReadOnlyList<ContentTerms> BuildContentTerms()
        => new[]
        {
            new ContentTerms(ContentType.Size, new[] { "size", "sizes", "sz", "dim", "dims", "dimension", "dimensions", "w h" }),
            new ContentTerms(ContentType.Length, new[] { "length", "lengths", "len", "lgth" }),
            new ContentTerms(ContentType.Number, new[] { "number", "num", "nr", "numbering" }),
            new ContentTerms(ContentType.Identifier, new[] { "identifier", "ident", "id", "mark", "type mark", "ref", "reference" }),
            new ContentTerms(ContentType.Elevation, new[] { "elevation", "elev", "level", "bop", "tob", "bob", "top of duct", "bottom of duct", "u s", "underside", "soffit", "ffl" }),
            new ContentTerms(ContentType.Airflow, new[] { "airflow", "air flow", "flow", "flow rate", "air qty", "air quantity", "air volume", "cfm", "l s", "lps" }),
            new ContentTerms(ContentType.SystemAbbreviation, new[] { "system", "sys", "system abbreviation", "system abbr", "abbreviation", "abbr" }),
            new ContentTerms(ContentType.SystemName, new[] { "system", "sys", "system name" }),
            new ContentTerms(ContentType.InsulationThickness, new[] { "insulation", "insulation thickness", "insul", "insu", "ins" }),
            new ContentTerms(ContentType.LiningThickness, new[] { "lining", "lining thickness", "liner", "lined", "acoustic lining" }),
            new ContentTerms(ContentType.Angle, new[] { "angle", "ang", "degree", "degrees", "deg", "bend angle", "fitting angle" }),
            new ContentTerms(ContentType.BendRadius, new[] { "bend radius", "throat radius", "radius", "rad", "centreline radius", "centerline radius" }),
            new ContentTerms(ContentType.TransitionType, new[] { "transition", "transition type", "reducer type" }),
            new ContentTerms(ContentType.TopExtension, new[] { "top extension", "top ext" }),
            new ContentTerms(ContentType.BottomExtension, new[] { "bottom extension", "bottom ext" }),
            new ContentTerms(ContentType.Throat, new[] { "throat", "throat dimension", "throat length", "tht" }),
            new ContentTerms(ContentType.ShoulderLength, new[] { "shoulder length", "shoulder len", "shoulder" }),
            new ContentTerms(ContentType.ConnectionSizes, new[] { "connection size", "connection sizes", "connected sizes" }),
            new ContentTerms(ContentType.DamperPosition, new[] { "damper position", "position", "no nc", "open closed" }),
            new ContentTerms(ContentType.FireRating, new[] { "fire rating", "fire resistance", "rating", "frl" }),
            new ContentTerms(ContentType.AccessDoorIndicator, new[] { "access", "access door", "access panel", "ap" }),
            new ContentTerms(
                ContentType.ModelType,
                new[] { "model", "model type", "manufacturer", "make", "schedule type" }),
            // Model type terms restricted to the wall penetration instance of the
            // Mechanical Equipment and Generic Model groups.
            new ContentTerms(ContentType.ModelType, new[] { "peno" }, ElementGroup.MechanicalEquipment, "WallPenetration"),
            new ContentTerms(ContentType.ModelType, new[] { "peno" }, ElementGroup.GenericModel, "WallPenetration"),
            new ContentTerms(ContentType.AirTerminalType, new[] { "terminal type", "grille type", "diffuser type", "air terminal type" }),
            new ContentTerms(ContentType.Slope, new[] { "slope", "fall", "gradient", "grade" }),
        };

    /// <summary>
    /// Instance terms, grouped by element group.
    /// </summary>
    private static IReadOnlyList<InstanceTerms> BuildInstanceTerms()
        => new[]
        {
            // Duct - formed
            new InstanceTerms(ElementGroup.DuctFitting, "ElbowRadius", new[] { "radius bend", "radius elbow" }),
            new InstanceTerms(ElementGroup.DuctFitting, "ElbowMitered", new[] { "square bend", "mitered bend", "mitred bend", "mitered elbow", "mitred elbow" }),

            // Duct - fabrication
            new InstanceTerms(ElementGroup.FabricationDuctFitting, "ElbowRadius", new[] { "radius bend", "radius elbow" }),
            new InstanceTerms(ElementGroup.FabricationDuctFitting, "ElbowMitered", new[] { "square bend", "mitered bend", "mitred bend", "mitered elbow", "mitred elbow" }),
            new InstanceTerms(ElementGroup.FabricationDuctFitting, "Transition", new[] { "transition", "square to round" }),
            new InstanceTerms(ElementGroup.FabricationDuctFitting, "Cap", new[] { "cap", "end cap" }),
            new InstanceTerms(ElementGroup.FabricationDuctFitting, "Tap", new[] { "shoe", "spigot tap", "takeoff", "take off" }),
            new InstanceTerms(ElementGroup.DuctAccessory, "Damper", new[] { "damper", "vcd", "volume control damper", "volume damper", "balancing damper", "bdd", "vd", "fire damper", "fd", "fire", "smoke damper", "fire smoke damper", "fsd", "sd", "smoke", "control damper", "motorised damper", "motorized damper", "non return damper", "nrd", "md" }),
            new InstanceTerms(ElementGroup.DuctAccessory, "Silencer", new[] { "silencer", "attenuator", "acoustic silencer" }),
            new InstanceTerms(ElementGroup.DuctAccessory, "AccessDoor", new[] { "access door", "access panel", "filter access door", "ap", "adr" }),
            new InstanceTerms(ElementGroup.DuctAccessory, "FlexConnector", new[] { "flex connector", "flexible connector", "canvas connector", "flex conn", "square flex", "flex square", "rectangular flex", "rect flex", "round flex", "flex round", "circular flex" }),
            new InstanceTerms(ElementGroup.AirTerminal, "Diffuser", new[] { "diffuser", "diff", "swirl diffuser", "swirl", "4 way", "four way", "plaque" }),
            new InstanceTerms(ElementGroup.AirTerminal, "LinearSlotDiffuser", new[] { "linear slot diffuser", "linear slot", "slot diffuser", "linear diffuser", "lsd", "slot" }),
            new InstanceTerms(ElementGroup.AirTerminal, "Grille", new[] { "grille", "grill", "register", "eggcrate", "egg crate", "louvre", "louver", "door relief" }),

            // Mechanical equipment
            new InstanceTerms(ElementGroup.MechanicalEquipment, "WallPenetration", new[] { "penetration", "wall penetration", "sleeve", "peno" }),
            new InstanceTerms(ElementGroup.MechanicalEquipment, "Tundish", new[] { "tundish" }),
            new InstanceTerms(ElementGroup.MechanicalEquipment, "Sensor", new[] { "sensor" }),

            // Generic Model
            new InstanceTerms(ElementGroup.GenericModel, "WallPenetration", new[] { "penetration", "wall penetration", "sleeve", "peno" }),

            // Pipe - fittings and accessories
            new InstanceTerms(ElementGroup.PipeFitting, "Elbow", new[] { "elbow", "ell" }),
            new InstanceTerms(ElementGroup.PipeFitting, "Tee", new[] { "tee" }),
            new InstanceTerms(ElementGroup.PipeFitting, "Wye", new[] { "wye", "wy" }),
            new InstanceTerms(ElementGroup.PipeFitting, "Transition", new[] { "reducer", "reduction", "eccentric", "concentric", "transition" }),
            new InstanceTerms(ElementGroup.PipeFitting, "Cap", new[] { "cap", "end cap" }),
            new InstanceTerms(ElementGroup.PipeFitting, "Cross", new[] { "cross" }),
            new InstanceTerms(ElementGroup.PipeFitting, "Coupling", new[] { "coupling", "union", "coupler" }),
            new InstanceTerms(ElementGroup.PipeAccessory, "Valve", new[] { "valve" }),
        };

    /// <summary>Galvoto's default name vocabulary, covering content and instance terms.</summary>
    public static NameVocabulary Instance { get; } = new NameVocabulary(BuildContentTerms(), BuildInstanceTerms());
}
