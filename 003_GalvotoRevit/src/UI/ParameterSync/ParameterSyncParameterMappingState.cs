using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Pure-C# display model for each Parameter Sync parameter mapping.
/// </summary>
public sealed record ParameterSyncParameterMappingState(
    Guid MappingId,
    ParameterSyncParameterIdentity SelectedSourceParameter,
    ParameterSyncParameterIdentity SelectedTargetParameter,
    string MessageLine,
    bool IsChangeEnabled,
    bool IsBusy,
    string Issue);
