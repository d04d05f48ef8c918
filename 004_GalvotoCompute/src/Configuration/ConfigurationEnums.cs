/*
 * Enumerations shared by configuration: element groups and their per-group instance kinds, tag
 * content types, in-duct layout spots and relations, convention and geometry behaviours, and file
 * failure kinds. None sets explicit values, so each member's integer is its declaration position,
 * and reordering or inserting members changes those integers.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Configuration;

public enum AirTerminalInstance { Diffuser, LinearSlotDiffuser, Grille }

/// <summary>
/// Separates configuration file failures: absence, unreadable files, bad content, unsupported
/// versions, unpersisted migration, activation recovery and files that cannot be written.
/// </summary>
public enum ConfigurationFileFailureKind
{
    Missing,
    Unreadable,
    InvalidContent,
    UnsupportedVersion,
    MigrationNotPersisted,
    ActivationRecoveryRequired,
    NotWritable
}

public enum ContentType
{
    Size,
    Identifier,
    Number,
    SystemAbbreviation,
    Elevation,
    Airflow,
    MechanicalEquipmentDetails,
    InsulationType,
    InsulationThickness,
    LiningThickness,
    FireRating,
    ModelType,
    ConnectionSizes,
    TransitionType,
    Velocity,
    Length,
    Angle,
    BendRadius,
    TopExtension,
    BottomExtension,
    Throat,
    ShoulderLength,
    DamperPosition,
    Slope,
    LiningIndicator,
    MinOutdoorAir,
    AccessDoorIndicator,
    SystemName,
    AirTerminalType
}

public enum DuctAccessoryInstance { Damper, Silencer, AccessDoor, FlexConnector }

public enum DuctChangeTags { Off, After, BeforeAndAfter }

public enum DuctFittingInstance { ElbowRadius, ElbowMitered, Tee, Wye, Transition, Cap, Cross, Tap, Union }

public enum DuctInsideLayoutRole { Size, Elevation, Length, Number, InsulationOrLining, System, Other }

public enum DuctInsideRelation { RightOf, LeftOf, Above, Below }

/// <summary>
/// Nine spots forming a three-by-three grid, listed row by row from top to bottom and left to
/// right, with Center as the middle cell.
/// </summary>
public enum DuctInsideSpot
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

public enum DuctInstance { StraightRectangular, StraightRound, StraightOval }

/// <summary>
/// First part of the (ElementGroup, family name, type name) key of IConfigService.MappingIndex.
/// </summary>
public enum ElementGroup
{
    Duct,
    FabricationDuct,
    FabricationDuctFitting,
    FabricationDuctAccessory,
    FlexDuct,
    DuctFitting,
    DuctAccessory,
    AirTerminal,
    MechanicalEquipment,
    DuctInsulation,
    Pipe,
    PipeFitting,
    PipeAccessory,
    PipeInsulation,
    GenericModel
}

public enum FlexDuctInstance { Round }

public enum InstanceConventionBehavior
{
    WorldFallback,
    RigidDuct,
    FlexDuctPath,
    FlexConnectorPath,
    DamperSides,
    DuctFittingElbowRadius,
    DuctFittingElbowMitered,
    DuctFittingTransition,
    DuctFittingEndCap,
    DuctFittingUnion,
    DuctFittingWorldFallback,
    DuctFittingWye,
    DuctFittingTee,
    DuctFittingCross,
    MechanicalEquipmentDefault,
    MechanicalEquipmentOutsideOnly,
    AirTerminalDefault,
    DuctAccessoryDefault,
    PipeAccessoryValve
}

/// <summary>
/// Coarser than InstanceConventionBehavior: several fitting kinds share one member, such as caps
/// and unions in DuctFittingCapOrUnion.
/// </summary>
public enum InstanceGeometryBehavior
{
    Default,
    LinearDuct,
    FlexPath,
    DuctFittingElbowRadius,
    DuctFittingElbowMitered,
    DuctFittingTransition,
    DuctFittingMultiPortDefault,
    DuctFittingTap,
    DuctFittingCapOrUnion,
    SolidPointLike
}

public enum InstanceTagOrientation { Default, AlwaysHorizontal, PreferHorizontal }

public enum MechanicalEquipmentInstance { Unclassified, General, WallPenetration, Tundish, Sensor }

public enum PipeAccessoryInstance { Valve }

public enum PipeFittingInstance { Elbow, Tee, Wye, Transition, Cap, Cross, Coupling }

public enum PipeFlow { Pressurized, Gravity }

public enum PlacementStyle { Standard, Emz }
