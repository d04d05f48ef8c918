/*
 * Holds the fixed system name kept as a preset creator default.
 */
namespace Galvoto.Revit.Configuration;

internal static class PresetCreatorDefaults
{
    public const string SystemName = "Galvoto";
}
