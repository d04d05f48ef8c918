/*
 * A named problem found for a preset in a project, marked blocking or not, with an optional editor
 * target.
 */
using Galvoto.Revit.UI.ConfigEditor;

namespace Galvoto.Revit.Configuration;

public sealed record PresetProjectIssue(
    string Title,
    string Description,
    bool IsBlocking,
    ConfigEditorIssueTarget? Target = null);
