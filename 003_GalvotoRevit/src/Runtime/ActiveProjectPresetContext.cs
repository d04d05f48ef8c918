/*
 * Immutable pair of the project key used for presets and the document's display name.
 */
namespace Galvoto.Revit.Runtime;

public sealed record ActiveProjectPresetContext(
    string ProjectKey,
    string ProjectName);
