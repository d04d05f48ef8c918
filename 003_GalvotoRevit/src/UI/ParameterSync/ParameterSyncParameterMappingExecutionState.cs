namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Pure-C# display model for each parameter mapping execution entry.
/// </summary>
public sealed record ParameterSyncParameterMappingExecutionState(
    string MessageLine,
    bool IsChangeEnabled,
    bool IsBusy);
