/*
 * Pairs a parameter option with an optional reason it cannot be picked. A null reason means the
 * choice is enabled, and when a reason is present the tooltip shows it instead of the full name.
 */
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

public sealed record ParameterSyncParameterChoice(
    ParameterSyncParameterOption Option,
    string? DisabledReason)
{
    public bool IsEnabled => DisabledReason is null;

    public bool HasDisabledReason => DisabledReason is not null;

    public string DisplayName => Option.DisplayName;

    public string Description => Option.Description;

    public bool HasDescription => Option.HasDescription;

    public bool IsWritable => Option.IsWritable;

    public string SourcePickerGroup => Option.SourcePickerGroup;

    public string ToolTip => DisabledReason ?? Option.FullDisplayName;
}
