/*
 * Records which preset a project key uses and when it was saved.
 */
namespace Galvoto.Revit.Configuration;

public sealed record ProjectPresetAssignment(
    ProjectPresetKey Key,
    string PresetId,
    string PresetName,
    DateTime SavedAtUtc);
