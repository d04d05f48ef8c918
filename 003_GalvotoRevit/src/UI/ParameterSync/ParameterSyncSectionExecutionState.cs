/*
 * Pairs a section's indicator state with the execution states of its mappings.
 */
using Galvoto.Revit.ParameterSync;

namespace Galvoto.Revit.UI.ParameterSync;

public sealed record ParameterSyncSectionExecutionState(
    ParameterSyncSectionIndicatorState IndicatorState,
    IReadOnlyList<ParameterSyncParameterMappingExecutionState> MappingStates);
