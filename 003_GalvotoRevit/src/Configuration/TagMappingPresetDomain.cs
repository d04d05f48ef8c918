/*
 * Names the two preset domains; HVAC is first, so it is the enum's default value.
 */
namespace Galvoto.Revit.Configuration;

public enum TagMappingPresetDomain
{
    HVAC,

    Piping
}
