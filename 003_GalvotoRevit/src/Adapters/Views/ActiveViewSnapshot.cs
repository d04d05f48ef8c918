/*
 * Immutable snapshot of the active view's identity, kind, scale, template, crop and level state.
 */
namespace Galvoto.Revit.Adapters.Views;

public sealed record ActiveViewSnapshot(
    string ViewId,
    string ViewName,
    RevitViewKind Kind,
    int Scale,
    bool IsTemplate,
    bool CropBoxActive,
    string? LevelName);
