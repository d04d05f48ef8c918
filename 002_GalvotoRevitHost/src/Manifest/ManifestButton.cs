/*
 * One panel entry, treated by validation as a separator, a group of stacked inner buttons, or a
 * leaf command button.
 */
using System.Collections.Generic;

namespace Galvoto.Revit.Host.Manifest;

public sealed record ManifestButton(
    string Id,
    string Text,
    string ToolTip,
    string? LargeIconPath,
    string CommandClassName,
    bool IsSeparator = false,
    IReadOnlyList<ManifestButton>? StackedButtons = null,
    string? ToolTipTitle = null,
    string? ToolTipExpanded = null,
    string? HelpUrl = null);
