using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

/// <summary>
/// Pure-C# display model for one Parameter Sync section.  Carries all UI state
/// a section needs to display itself without any WPF-specific wrapper types.
/// </summary>
public sealed record ParameterSyncSectionState(
    Guid SectionId,
    IReadOnlyList<ParameterSyncRevitElementGroupOption> AvailableRevitGroups,
    ParameterSyncRevitElementGroup? SelectedRevitGroup,
    ParameterSyncScopeSelection Scope,
    IReadOnlyList<ParameterSyncParameterCoverage> ParameterCoverage,
    IReadOnlyList<ParameterSyncParameterMappingState> ParameterMappings,
    bool IsScopeEnabled,
    bool IsNotInView,
    bool AreParameterDropdownsEnabled,
    bool IsChangeEnabled,
    bool IsBusy,
    ParameterSyncSectionIndicatorState IndicatorState);
