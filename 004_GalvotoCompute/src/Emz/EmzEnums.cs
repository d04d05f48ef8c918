/*
 * Enumerations written into Emz JSON. EmzElementGroup is written by member name through
 * JsonStringEnumConverter, so renaming a member changes its JSON; the others go through
 * EmzKebabEnumConverter.
 */
using System.Text.Json.Serialization;

namespace Galvoto.Compute.Emz;

[JsonConverter(typeof(JsonStringEnumConverter<EmzElementGroup>))]
public enum EmzElementGroup { Duct, DuctFitting, DuctAccessory, AirTerminal, MechanicalEquipment, FlexDuct, GenericModel }

[JsonConverter(typeof(EmzKebabEnumConverter<EmzLeaderExitSide>))]
public enum EmzLeaderExitSide { Left, Right, Top, Bottom }

[JsonConverter(typeof(EmzKebabEnumConverter<EmzPlacedBy>))]
public enum EmzPlacedBy { Lane, LaneEdited, User, Standard }

[JsonConverter(typeof(EmzKebabEnumConverter<EmzSiteOrigin>))]
public enum EmzSiteOrigin { Emz, StandardPresolved }

[JsonConverter(typeof(EmzKebabEnumConverter<EmzTrade>))]
public enum EmzTrade { Mechanical, Plumbing, Electrical, Architecture, Structure, Annotation, Other }
