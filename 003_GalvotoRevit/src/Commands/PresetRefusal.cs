/*
 * Lists the named reasons for which a preset can be refused.
 */
namespace Galvoto.Revit.Commands;

internal enum PresetRefusal
{
    PipingPresetForEmz,
    WrongStyle
}
